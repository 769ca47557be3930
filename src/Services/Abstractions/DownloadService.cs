using System;

namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Positional record, so two entries with the same slug, name and description compare equal.
/// </summary>
public record BuildInfo(string Slug, string Name, string Description);

/// <summary>
/// Progress information for build file switching operations.
/// </summary>
public record SwitchProgress(
    int FilesDownloaded,
    int FilesTotal,
    string CurrentFile,
    double PercentComplete
);

/// <summary>
/// Progress information for download operations (works for both full and delta downloads).
/// </summary>
public record DownloadProgress
{
    public long BytesDownloaded { get; init; }
    public long TotalBytes { get; init; }
    public double SpeedBytesPerSecond { get; init; }
    public TimeSpan EstimatedTimeRemaining { get; init; }
    /// <summary>
    /// Chunk counters stay 0 for downloads that are not split into chunks.
    /// </summary>
    public int CurrentChunk { get; init; }
    public int TotalChunks { get; init; }
    /// <summary>
    /// Empty rather than null, so bindings and formatting need no null check.
    /// </summary>
    public string CurrentFile { get; init; } = string.Empty;

    /// <summary>
    /// Yields 0 when TotalBytes is 0 or unknown, so progress never divides by zero; e.g. 512 of
    /// 2048 bytes gives 25.
    /// </summary>
    public double PercentComplete => TotalBytes > 0 ? (double)BytesDownloaded / TotalBytes * 100 : 0;
    /// <summary>
    /// Binary megabytes: 1,048,576 bytes per second reads as 1.0.
    /// </summary>
    public double SpeedMBps => SpeedBytesPerSecond / (1024.0 * 1024.0);
}

/// <summary>
/// Result of a download operation.
/// </summary>
public record DownloadResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string FilePath { get; init; } = string.Empty;
    public long BytesDownloaded { get; init; }
    public TimeSpan Duration { get; init; }
    /// <summary>
    /// Set apart from ErrorMessage so callers can tell a blocked download from an ordinary failure.
    /// </summary>
    public bool SecurityBlocked { get; init; }
}

/// <summary>
/// Options for chunked download operations.
/// </summary>
public record ChunkedDownloadOptions
{
    /// <summary>
    /// Size of each chunk in bytes. Default is 1MB.
    /// </summary>
    public int ChunkSize { get; init; } = 1024 * 1024;

    /// <summary>
    /// Maximum number of parallel chunk downloads. Default is 4.
    /// </summary>
    public int MaxParallelChunks { get; init; } = 4;

    /// <summary>
    /// Maximum number of retry attempts per chunk. Default is 3.
    /// </summary>
    public int MaxRetries { get; init; } = 3;

    /// <summary>
    /// Delay between retry attempts. Default is 2 seconds.
    /// </summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Whether to enable resume capability for interrupted downloads. Default is true.
    /// </summary>
    public bool EnableResume { get; init; } = true;

    /// <summary>
    /// Maximum total download size in bytes. Default is 4GB.
    /// </summary>
    public long MaxBytes { get; init; } = 4L * 1024 * 1024 * 1024;
}
