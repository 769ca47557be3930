using RenbeNia.Models;

namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Contains the results of an integrity verification operation.
/// </summary>
public record IntegrityReport
{
    /// <summary>
    /// Total number of files checked.
    /// </summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// Number of files with correct hash.
    /// </summary>
    public int ValidFiles { get; init; }

    /// <summary>
    /// Number of files with hash mismatch.
    /// </summary>
    public int CorruptedFiles { get; init; }

    /// <summary>
    /// Number of files not found on disk.
    /// </summary>
    public int MissingFiles { get; init; }

    /// <summary>
    /// File entries that need repair (corrupted + missing).
    /// </summary>
    public IReadOnlyList<FileManifestEntry> FilesToRepair { get; init; } = Array.Empty<FileManifestEntry>();

    /// <summary>
    /// Total time taken to complete verification.
    /// </summary>
    public TimeSpan VerificationDuration { get; init; }
}
