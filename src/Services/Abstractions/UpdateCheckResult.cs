namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Represents the result of a launcher update check operation.
/// </summary>
public record UpdateCheckResult
{
    /// <summary>
    /// Indicates whether a newer version is available.
    /// </summary>
    public bool UpdateAvailable { get; init; }

    /// <summary>
    /// The version string of the available update (null if no update available).
    /// </summary>
    public string? NewVersion { get; init; }

    /// <summary>
    /// The download size in bytes of the update package (0 if no update available).
    /// </summary>
    public long UpdateSize { get; init; }

    /// <summary>
    /// Optional release notes content for the update (null if unavailable).
    /// </summary>
    public string? ReleaseNotes { get; init; }
}
