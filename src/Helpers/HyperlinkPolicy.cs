namespace RenbeNia.Helpers;

/// <summary>
/// Allow-list for markdown hyperlinks: only these three schemes get an active
/// <see cref="System.Windows.Documents.Hyperlink"/>; everything else — `javascript:`,
/// `file:`, bare domains, relative paths, anything malformed — is not allowed.
/// </summary>
public static class HyperlinkPolicy
{
    /// <summary>
    /// Comparison is case-insensitive, so these entries must stay lowercase names without a colon.
    /// </summary>
    private static readonly string[] AllowedSchemes = ["http", "https", "mailto"];

    /// <summary>
    /// True only for an absolute URI whose scheme is http/https/mailto (case-insensitive).
    /// Anything else — including a non-absolute URI or a null URI — returns false.
    /// </summary>
    public static bool IsAllowed(Uri? uri)
    {
        if (uri is null) return false;
        // Relative URIs have no Scheme, and reading it throws, so this check must come first.
        if (!uri.IsAbsoluteUri) return false;
        var scheme = uri.Scheme;
        foreach (var allowed in AllowedSchemes)
        {
            if (string.Equals(scheme, allowed, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
