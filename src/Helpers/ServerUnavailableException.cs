namespace RenbeNia.Helpers;

/// <summary>
/// A TCP connection attempt failed — the host name itself resolved, but nothing accepted
/// the connection (refused, reset, or dropped mid-attempt). See
/// <see cref="NameResolutionException"/> for the DNS-layer failure kept apart from this.
/// </summary>
public sealed class ServerUnavailableException : IOException
{
    /// <summary>
    /// Kept separate from NameResolutionException so callers can tell a resolved host that refused
    /// the connection from a name that never resolved.
    /// </summary>
    public ServerUnavailableException(string message) : base(message)
    {
    }
}
