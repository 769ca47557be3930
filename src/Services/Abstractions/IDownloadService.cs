/*
 * Downloads a file from a URL to a disk path, checked against an expected size and an optional
 * hash, with optional progress reports and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeNia.Services.Abstractions;

public interface IDownloadService
{
    Task<DownloadResult> DownloadFileAsync(Uri sourceUrl, string destinationPath, long expectedSize, string? expectedHash = null, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);
    Task<DownloadResult> DownloadWithResumeAsync(Uri sourceUrl, string destinationPath, long expectedSize, string? expectedHash = null, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);
    ChunkedDownloadOptions Options { get; }
    /// <summary>
    /// Pause and Resume take no download argument, so they act on the service as a whole; IsPaused
    /// reports which state it is in.
    /// </summary>
    void Pause();
    void Resume();
    bool IsPaused { get; }
}
