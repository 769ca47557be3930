namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Represents progress of an integrity check operation.
/// </summary>
public record IntegrityProgress
{
    /// <summary>
    /// The file currently being verified.
    /// </summary>
    public string CurrentFile { get; init; } = string.Empty;

    /// <summary>
    /// Number of files processed so far.
    /// </summary>
    public int ProcessedFiles { get; init; }

    /// <summary>
    /// Total number of files to verify.
    /// </summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// Current operation status.
    /// </summary>
    public IntegrityStatus Status { get; init; }

    /// <summary>
    /// Gets the percentage of files processed (0-100).
    /// </summary>
    public double PercentComplete => TotalFiles > 0
        ? (ProcessedFiles / (double)TotalFiles) * 100.0
        : 0.0;
}
