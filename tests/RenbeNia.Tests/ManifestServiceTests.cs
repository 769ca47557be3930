/*
 * Exercises ManifestService's download queue, orphan cleanup, path checks and retry behaviour. The
 * tests run against a temp game folder and, in the retry test, a loopback HTTP server. Service
 * builds the service with a storage provider aimed at a given API URL and a signature service
 * holding a fresh test key. Manifest turns (path, content) pairs into entries with a matching hash
 * and size.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RenbeNia.Helpers;
using RenbeNia.Models;
using RenbeNia.Services.Implementations;
using RenbeNia.Services.Security;
using Xunit;

namespace RenbeNia.Tests;

public class ManifestServiceTests : IDisposable
{
    private readonly TempDir _game = new();

    /// <summary>
    /// Tests that pass no URL work only on local files. Both URL arguments of the storage provider
    /// get the same value.
    /// </summary>
    private ManifestService Service(string apiUrl = "http://127.0.0.1:9/api/v1") => new(
        new R2StorageProvider(new HttpClient(), NullLogger<R2StorageProvider>.Instance, apiUrl, apiUrl),
        new HttpClient(), NullLogger<ManifestService>.Instance, new RsaSignatureService(new TestSigner().PublicKeyPem),
        localManifestDirectory: _game.Path);

    private static GameManifest Manifest(params (string Path, string Content)[] files) => new()
    {
        Version = "1.0.0",
        Files = files.Select(f => new FileManifestEntry { Path = f.Path, Hash = TestSigner.Sha256(f.Content), Size = f.Content.Length }).ToList(),
    };

    [Fact]
    public async Task Server_error_is_retried_then_reported_as_unavailable()
    {
        using var server = new LoopbackHttpServer(context => LoopbackHttpServer.RespondAsync(context, 503));

        await Assert.ThrowsAsync<ServerUnavailableException>(() => Service(server.Url + "/api/v1").GetLatestManifestAsync());

        // Every answer is 503, and the test expects exactly three requests before
        // ServerUnavailableException. Any change to the service's retry count shows up here.
        Assert.Equal(3, server.Requests.Count);
    }

    [Fact]
    public async Task Download_queue_holds_missing_and_changed_files_only()
    {
        _game.Write("same.dat", "same");
        _game.Write("changed.dat", "old");
        _game.Write("modloader.log", "anything");
        // changed.dat holds "old" against "new", the same length, so only the hash marks it as
        // changed. modloader.log differs too but is expected to be left out as a log file, and
        // same.dat matches.
        var manifest = Manifest(("same.dat", "same"), ("changed.dat", "new"), ("missing/file.dat", "x"), ("modloader.log", "log"));

        var queue = await Service().GetDownloadQueueAsync(manifest, _game.Path);

        // The queue is compared in manifest order, not sorted.
        Assert.Equal(new[] { "changed.dat", "missing/file.dat" }, queue.Select(f => f.Path));
    }

    [Fact]
    public async Task Cleanup_deletes_only_files_the_new_manifest_dropped()
    {
        _game.Write("kept.dat", "k");
        _game.Write("dropped/old.dat", "o");
        _game.Write("mine.txt", "user file");

        // mine.txt is in neither manifest, so it stays. Only paths the old manifest listed and the
        // new one dropped are deleted, and the emptied "dropped" folder goes with them.
        var deleted = await Service().CleanupOrphanFilesAsync(
            Manifest(("kept.dat", "k"), ("dropped/old.dat", "o")), Manifest(("kept.dat", "k")), _game.Path);

        Assert.Equal(new[] { "dropped/old.dat" }, deleted);
        Assert.True(File.Exists(Path.Combine(_game.Path, "kept.dat")));
        Assert.True(File.Exists(Path.Combine(_game.Path, "mine.txt")));
        Assert.False(Directory.Exists(Path.Combine(_game.Path, "dropped")));
    }

    [Fact]
    public async Task Manifest_path_outside_the_game_folder_throws()
    {
        var service = Service();
        var evil = Manifest(("../outside.dat", "x"));

        // Each of the three entry points has to refuse a "../" path that resolves outside the game
        // folder, by throwing InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetDownloadQueueAsync(evil, _game.Path));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CleanupOrphanFilesAsync(evil, Manifest(), _game.Path));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteFilesIfPresentAsync(evil.Files, _game.Path));
    }

    [Fact]
    public async Task Orphan_scan_passes_over_temp_files_and_the_launchers_own_files()
    {
        _game.Write("gta_sa.exe", "exe");
        _game.Write("extra/mod.asi", "mod");
        _game.Write("samp.dll.download", "partial");
        _game.Write("manifest.json", "{}");
        _game.Write("manifest_standard.json", "{}");
        _game.Write(".bratavia-download-pending", "marker");
        _game.Write("chatlog.log", "chat");

        // Of the six files absent from the manifest, only extra/mod.asi is expected back. The
        // .download partial, both manifest JSON files, the pending marker and the .log file are
        // passed over.
        var orphans = await Service().FindOrphanFilesAsync(Manifest(("gta_sa.exe", "exe")), _game.Path);

        Assert.Equal(new[] { "extra/mod.asi" }, orphans);
    }

    public void Dispose() => _game.Dispose();
}
