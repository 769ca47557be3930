using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.Services.Implementations;

/// <summary>
/// Downloads one file over HTTP into "&lt;destination&gt;.download", reading the body in pieces of
/// <see cref="ChunkedDownloadOptions.ChunkSize"/>, then checks its size and SHA-256 and moves it
/// over the destination. Pause and Resume act on every running transfer at once.
/// </summary>
public class ChunkedDownloadService : IDownloadService
{
    /// <summary>
    /// The temp suffix that ManifestService's orphan scan skips.
    /// </summary>
    private const string TempSuffix = ".download";

    // Win32 ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION, as carried in IOException.HResult.
    private const int SharingViolation = 32;
    private const int LockViolation = 33;

    private readonly HttpClient _httpClient;
    private readonly ILogger<ChunkedDownloadService> _logger;
    private readonly object _pauseLock = new();

    /// <summary>
    /// Completed while running; Pause swaps in an open one, and transfers wait on it between
    /// pieces until Resume completes it.
    /// </summary>
    private TaskCompletionSource _running = CompletedGate();

    public ChunkedDownloadOptions Options { get; }

    public ChunkedDownloadService(
        HttpClient httpClient,
        ILogger<ChunkedDownloadService> logger,
        ChunkedDownloadOptions? options = null)
    {
        _httpClient = httpClient;
        _logger = logger;
        Options = options ?? new ChunkedDownloadOptions();
    }

    public bool IsPaused
    {
        get { lock (_pauseLock) return !_running.Task.IsCompleted; }
    }

    public void Pause()
    {
        lock (_pauseLock)
        {
            if (_running.Task.IsCompleted)
                _running = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        lock (_pauseLock) _running.TrySetResult();
    }

    /// <summary>Always starts from zero.</summary>
    public Task<DownloadResult> DownloadFileAsync(Uri sourceUrl, string destinationPath, long expectedSize, string? expectedHash = null, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
        => DownloadAsync(sourceUrl, destinationPath, expectedSize, expectedHash, progress, resumable: false, ct);

    /// <summary>
    /// Continues a temp file left on disk (when EnableResume is on) and, after a network failure,
    /// waits RetryDelay and continues from what is on disk, at most MaxRetries times.
    /// </summary>
    public Task<DownloadResult> DownloadWithResumeAsync(Uri sourceUrl, string destinationPath, long expectedSize, string? expectedHash = null, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
        => DownloadAsync(sourceUrl, destinationPath, expectedSize, expectedHash, progress, resumable: true, ct);

    private async Task<DownloadResult> DownloadAsync(Uri sourceUrl, string destinationPath, long expectedSize,
        string? expectedHash, IProgress<DownloadProgress>? progress, bool resumable, CancellationToken ct)
    {
        var tempPath = destinationPath + TempSuffix;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var error = await FetchAsync(sourceUrl, tempPath, destinationPath, expectedSize, progress,
                        resumable && Options.EnableResume, stopwatch, ct);
                    if (error is not null)
                        return Failed(error, stopwatch);
                    break;
                }
                catch (HttpRequestException ex) when (resumable && attempt < Options.MaxRetries && !ct.IsCancellationRequested)
                {
                    // Network failures only; the next attempt continues from the bytes on disk.
                    _logger.LogWarning("Download of {Url} interrupted ({Message}); retry {Attempt}/{Max} in {Delay}s",
                        sourceUrl, ex.Message, attempt + 1, Options.MaxRetries, Options.RetryDelay.TotalSeconds);
                    await Task.Delay(Options.RetryDelay, ct);
                }
            }

            var length = new FileInfo(tempPath).Length;
            if (length != expectedSize)
            {
                TryDelete(tempPath);
                return Failed($"Розмір файлу не збігається: очікувалось {expectedSize} байт, отримано {length}", stopwatch);
            }

            if (!string.IsNullOrEmpty(expectedHash))
            {
                string actualHash;
                await using (var stream = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                {
                    actualHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
                }
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(tempPath);
                    return Failed($"Хеш SHA-256 не збігається: очікувалось {expectedHash}, отримано {actualHash.ToLowerInvariant()}", stopwatch);
                }
            }

            File.Move(tempPath, destinationPath, overwrite: true);
            _logger.LogDebug("Downloaded {Path} ({Bytes} bytes) in {Elapsed}", destinationPath, length, stopwatch.Elapsed);
            return new DownloadResult
            {
                Success = true,
                FilePath = destinationPath,
                BytesDownloaded = length,
                Duration = stopwatch.Elapsed,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            _logger.LogWarning(ex, "Access denied while writing {Path}", destinationPath);
            return Failed("Доступ до файлу заборонено (антивірус або права доступу): " + destinationPath, stopwatch, securityBlocked: true);
        }
        catch (InvalidDataException ex)
        {
            TryDelete(tempPath);
            return Failed(ex.Message, stopwatch);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Download of {Url} failed", sourceUrl);
            return Failed(ex.Message, stopwatch);
        }
    }

    /// <summary>
    /// One request: asks for the rest of the temp file when resuming, writes the body piece by
    /// piece and reports progress after each piece. Returns an error text for a refused response.
    /// </summary>
    private async Task<string?> FetchAsync(Uri sourceUrl, string tempPath, string destinationPath, long expectedSize,
        IProgress<DownloadProgress>? progress, bool resume, Stopwatch stopwatch, CancellationToken ct)
    {
        var existing = resume && File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0L;

        using var request = new HttpRequestMessage(HttpMethod.Get, sourceUrl);
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Redirects are not followed, so a 3xx lands here as well.
        if (!response.IsSuccessStatusCode)
            return $"Сервер відповів HTTP {(int)response.StatusCode} ({response.ReasonPhrase})";

        // Only 206 continues the temp file; a 200 carries the whole body, so it starts over.
        var append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!append)
            existing = 0;

        if (existing + (response.Content.Headers.ContentLength ?? 0) > Options.MaxBytes)
            throw new InvalidDataException($"Файл більший за дозволені {Options.MaxBytes} байт");

        await using var body = await response.Content.ReadAsStreamAsync(ct);
        await using var file = new FileStream(tempPath, append ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 81920, true);

        var buffer = new byte[Options.ChunkSize];
        var downloaded = existing;
        var fileName = Path.GetFileName(destinationPath);
        while (true)
        {
            await WaitWhilePausedAsync(ct);

            var filled = 0;
            while (filled < buffer.Length)
            {
                var read = await ReadBodyAsync(body, buffer.AsMemory(filled), ct);
                if (read == 0) break;
                filled += read;
            }
            if (filled == 0) break;

            if (downloaded + filled > Options.MaxBytes)
                throw new InvalidDataException($"Файл більший за дозволені {Options.MaxBytes} байт");

            await file.WriteAsync(buffer.AsMemory(0, filled), ct);
            downloaded += filled;

            var seconds = stopwatch.Elapsed.TotalSeconds;
            var speed = seconds > 0 ? (downloaded - existing) / seconds : 0;
            progress?.Report(new DownloadProgress
            {
                BytesDownloaded = downloaded,
                TotalBytes = expectedSize,
                CurrentFile = fileName,
                SpeedBytesPerSecond = speed,
                EstimatedTimeRemaining = speed > 0
                    ? TimeSpan.FromSeconds(Math.Max(0, expectedSize - downloaded) / speed)
                    : TimeSpan.Zero,
            });
        }

        return null;
    }

    /// <summary>
    /// A read failure on the body is a network failure, not a file-system one: it is passed on as
    /// HttpRequestException so it is retried and never taken for a locked file.
    /// </summary>
    private static async Task<int> ReadBodyAsync(Stream body, Memory<byte> buffer, CancellationToken ct)
    {
        try
        {
            return await body.ReadAsync(buffer, ct);
        }
        catch (IOException ex)
        {
            throw new HttpRequestException("Connection lost while reading the response body: " + ex.Message, ex);
        }
    }

    private Task WaitWhilePausedAsync(CancellationToken ct)
    {
        Task gate;
        lock (_pauseLock) gate = _running.Task;
        return gate.IsCompleted ? Task.CompletedTask : gate.WaitAsync(ct);
    }

    private static bool IsAccessDenied(Exception ex) =>
        ex is UnauthorizedAccessException ||
        (ex is IOException && (ex.HResult & 0xFFFF) is SharingViolation or LockViolation);

    private static DownloadResult Failed(string message, Stopwatch stopwatch, bool securityBlocked = false) => new()
    {
        Success = false,
        ErrorMessage = message,
        Duration = stopwatch.Elapsed,
        SecurityBlocked = securityBlocked,
    };

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { }
    }

    private static TaskCompletionSource CompletedGate()
    {
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        gate.SetResult();
        return gate;
    }
}
