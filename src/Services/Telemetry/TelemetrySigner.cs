using System.Security.Cryptography;
using System.Text;

namespace RenbeNia.Services.Telemetry;

/// <summary>
/// Headers that let the telemetry backend check a request: the time it was signed, the body's
/// SHA-256 (body_hash) and an HMAC-SHA256 with the ingest key over "&lt;timestamp&gt;.&lt;body_hash&gt;".
/// </summary>
public static class TelemetrySigner
{
    public const string TimestampHeader = "X-Telemetry-Timestamp";
    public const string BodyHashHeader = "X-Telemetry-Body-Hash";
    public const string SignatureHeader = "X-Telemetry-Signature";

    /// <summary>Current Unix time in seconds.</summary>
    public static long UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Lowercase hex for both hashes; "Authorization: Bearer &lt;key&gt;" is added only for a
    /// non-empty key.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildHeaders(string key, long timestamp, byte[] body)
    {
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        var signature = Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(key),
            Encoding.UTF8.GetBytes($"{timestamp}.{bodyHash}"))).ToLowerInvariant();

        var headers = new Dictionary<string, string>
        {
            [TimestampHeader] = timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture),
            [BodyHashHeader] = bodyHash,
            [SignatureHeader] = signature,
        };
        if (!string.IsNullOrEmpty(key))
            headers["Authorization"] = "Bearer " + key;
        return headers;
    }
}
