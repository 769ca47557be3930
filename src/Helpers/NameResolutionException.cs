namespace RenbeNia.Helpers;

/// <summary>
/// The host name could not be resolved to an address — a DNS-layer failure, before any
/// connection attempt. See <see cref="ServerUnavailableException"/>, which is thrown only
/// once a resolved address actually refuses/drops the connection.
/// </summary>
public sealed class NameResolutionException : IOException
{
    /// <summary>
    /// Keeps the underlying exception as inner, so the DNS detail is available for logging.
    /// </summary>
    public NameResolutionException(string message, Exception inner) : base(message, inner)
    {
    }
}
