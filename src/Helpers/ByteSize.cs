namespace RenbeNia.Helpers;

/// <summary>
/// Single source for the launcher's byte text: megabytes below a gigabyte,
/// gigabytes from there on.
/// </summary>
internal static class ByteSize
{
    private const double Mb = 1024.0 * 1024.0;
    private const double Gb = 1024.0 * 1024.0 * 1024.0;

    /// <summary>"N МБ", or "N.NN ГБ" once bytes reaches a gigabyte. Null/≤0/unknown → "— ГБ".</summary>
    public static string Format(long? bytes)
    {
        // Covers null, zero and negative sizes alike.
        if (bytes is null or <= 0)
        {
            return "— ГБ";
        }

        long b = bytes.Value;
        // Binary units: 1536 MiB (1610612736 bytes) shows "1.50 ГБ"; 512 MiB shows "512 МБ".
        return b >= Gb
            ? $"{b / Gb:F2} ГБ"
            : $"{b / Mb:F0} МБ";
    }
}
