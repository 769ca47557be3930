/*
 * These tests run ChunkedDownloadService against a loopback server that serves a fixed body and
 * honours open-ended Range requests. They cover hash and size checks, the temporary ".download"
 * file, resume, pause and cancel, the byte limit and retries. Success and failure come back in the
 * result. Cancellation is the one case that surfaces as an exception.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using RenbeNia.Services.Abstractions;
using RenbeNia.Services.Implementations;
using Xunit;

namespace RenbeNia.Tests;

public class DownloadTests : IDisposable
{
    /// <summary>
    /// 1000 lines of "line NNNN\n" at 10 bytes each make a 10,000-byte body.
    /// </summary>
    private static readonly byte[] Content = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 1000).Select(i => $"line {i:D4}\n")));
    /// <summary>
    /// Convert.ToHexString gives uppercase hex. The first test passes it lowercased, so the hash
    /// comparison must ignore case.
    /// </summary>
    private static readonly string ContentHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Content));

    private readonly TempDir _dir = new();
    private readonly LoopbackHttpServer _server;
    private readonly ChunkedDownloadService _service;

    public DownloadTests()
    {
        // Serves Content, honouring "Range: bytes=N-" with a 206, and 404 for anything but /file.
        _server = new LoopbackHttpServer(async context =>
        {
            if (context.Request.Url!.AbsolutePath != "/file")
            {
                await LoopbackHttpServer.RespondAsync(context, 404);
                return;
            }
            var range = context.Request.Headers["Range"];
            if (range is not null && range.StartsWith("bytes="))
            {
                // "bytes=3000-" parses to 3000, and the server answers 206 with bytes 3000 to
                // 9999.
                var from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
                context.Response.Headers["Content-Range"] = $"bytes {from}-{Content.Length - 1}/{Content.Length}";
                await LoopbackHttpServer.RespondAsync(context, 206, Content[from..]);
                return;
            }
            await LoopbackHttpServer.RespondAsync(context, 200, Content);
        });
        _service = new ChunkedDownloadService(new HttpClient(), NullLogger<ChunkedDownloadService>.Instance,
            new ChunkedDownloadOptions { ChunkSize = 1024, RetryDelay = TimeSpan.FromMilliseconds(100) });
    }

    private Uri FileUrl => new(_server.Url + "/file");

    private string Destination => Path.Combine(_dir.Path, "data", "game.bin");

    [Fact]
    public async Task Good_file_arrives_with_its_hash_checked_and_progress_reaching_its_size()
    {
        var reports = new List<DownloadProgress>();
        var result = await _service.DownloadFileAsync(FileUrl, Destination, Content.Length, ContentHash.ToLowerInvariant(),
            new SyncProgress<DownloadProgress>(reports.Add));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(Content, await File.ReadAllBytesAsync(Destination));
        // The temporary file is renamed or removed once the download ends.
        Assert.False(File.Exists(Destination + ".download"));
        Assert.True(reports.Count >= Content.Length / 1024);
        Assert.Equal(Content.Length, reports[^1].BytesDownloaded);
        Assert.All(reports, r => Assert.Equal(Content.Length, r.TotalBytes));
    }

    [Fact]
    public async Task Wrong_hash_fails_and_leaves_neither_the_file_nor_the_temp_file()
    {
        // A hash that does not match the content must fail, and it must remove both the target and
        // the temporary file.
        var result = await _service.DownloadFileAsync(FileUrl, Destination, Content.Length, new string('0', 64));

        Assert.False(result.Success);
        Assert.Contains("SHA-256", result.ErrorMessage);
        Assert.False(File.Exists(Destination));
        Assert.False(File.Exists(Destination + ".download"));
    }

    [Fact]
    public async Task Wrong_size_fails()
    {
        // A declared size one byte larger than the body fails even though the hash matches.
        var result = await _service.DownloadFileAsync(FileUrl, Destination, Content.Length + 1, ContentHash);

        Assert.False(result.Success);
        Assert.False(File.Exists(Destination));
    }

    [Fact]
    public async Task Partial_temp_file_is_resumed_with_a_range_request()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Destination)!);
        // The first 3000 bytes already sit in the temporary file, so the download should ask only
        // for the rest.
        await File.WriteAllBytesAsync(Destination + ".download", Content[..3000]);

        var result = await _service.DownloadWithResumeAsync(FileUrl, Destination, Content.Length, ContentHash);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(Content, await File.ReadAllBytesAsync(Destination));
        // Exactly one request was made, and it carried the resume offset.
        Assert.Equal("bytes=3000-", Assert.Single(_server.Requests).Headers["Range"]);
    }

    [Fact]
    public async Task Plain_download_starts_from_zero_despite_a_temp_file()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Destination)!);
        // DownloadFileAsync ignores this leftover and fetches from zero; only
        // DownloadWithResumeAsync resumes.
        await File.WriteAllBytesAsync(Destination + ".download", Encoding.ASCII.GetBytes("garbage"));

        var result = await _service.DownloadFileAsync(FileUrl, Destination, Content.Length, ContentHash);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Null(Assert.Single(_server.Requests).Headers["Range"]);
    }

    [Fact]
    public async Task Not_found_fails_naming_the_status()
    {
        var result = await _service.DownloadFileAsync(new Uri(_server.Url + "/missing"), Destination, Content.Length, ContentHash);

        Assert.False(result.Success);
        Assert.Contains("404", result.ErrorMessage);
        Assert.False(result.SecurityBlocked);
    }

    [Fact]
    public async Task Body_larger_than_the_limit_is_refused()
    {
        // A 100-byte limit against the 10,000-byte body.
        var limited = new ChunkedDownloadService(new HttpClient(), NullLogger<ChunkedDownloadService>.Instance,
            new ChunkedDownloadOptions { MaxBytes = 100 });

        var result = await limited.DownloadFileAsync(FileUrl, Destination, Content.Length, ContentHash);

        Assert.False(result.Success);
        Assert.False(File.Exists(Destination + ".download"));
    }

    [Fact]
    public async Task Paused_transfer_makes_no_progress_until_resumed()
    {
        var reports = 0;
        // Pausing before the call starts means no bytes and no reports arrive while the test waits
        // 500 ms.
        _service.Pause();
        Assert.True(_service.IsPaused);

        var download = _service.DownloadFileAsync(FileUrl, Destination, Content.Length, ContentHash,
            new SyncProgress<DownloadProgress>(_ => Interlocked.Increment(ref reports)));
        await Task.Delay(500);

        Assert.False(download.IsCompleted);
        Assert.Equal(0, reports);

        _service.Resume();
        var result = await download;
        Assert.True(result.Success, result.ErrorMessage);
        Assert.True(reports > 0);
    }

    [Fact]
    public async Task Cancelling_throws_instead_of_returning_a_failure()
    {
        // Pausing keeps the download from finishing before the token is cancelled at 200 ms.
        _service.Pause();
        using var cts = new CancellationTokenSource();
        var download = _service.DownloadFileAsync(FileUrl, Destination, Content.Length, ContentHash, null, cts.Token);

        cts.CancelAfter(200);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download);
    }

    [Fact]
    public async Task Refused_connection_is_retried_and_then_reported()
    {
        // Nothing listens on a free port, so every attempt is refused.
        var url = new Uri($"http://127.0.0.1:{LoopbackHttpServer.FreeTcpPort()}/file");
        var started = DateTime.UtcNow;

        var result = await _service.DownloadWithResumeAsync(url, Destination, Content.Length, ContentHash);

        Assert.False(result.Success);
        Assert.False(result.SecurityBlocked);
        // The call must have waited through every retry delay, at least MaxRetries × 100 ms,
        // before it gives up.
        Assert.True(DateTime.UtcNow - started >= _service.Options.MaxRetries * _service.Options.RetryDelay);
    }

    public void Dispose()
    {
        _server.Dispose();
        _dir.Dispose();
    }
}

/// <summary>Reports on the calling thread, so the test sees every report before the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
{
    public void Report(T value) => handler(value);
}
