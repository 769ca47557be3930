/*
 * These tests switch builds against a loopback server that plays both the manifest API and the
 * blob CDN. The old build's manifest is saved locally, and the new one is fetched and checked
 * against the test signer's public key. The tests then check that only changed files are
 * downloaded and that files owned only by the old build are removed. They also check that a file
 * listed in no manifest is left alone. The active build and its installed version are recorded
 * only when a switch succeeds.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using RenbeNia.Services.Implementations;
using RenbeNia.Services.Security;
using Xunit;

namespace RenbeNia.Tests;

public class BuildSwitchTests : IDisposable
{
    private readonly TestSigner _signer = new();
    private readonly TempDir _game = new();
    private readonly Dictionary<string, string> _manifests = new();
    private readonly Dictionary<string, string> _blobs = new();
    private readonly LoopbackHttpServer _server;

    public BuildSwitchTests()
    {
        // The API serves signed manifests per build; the CDN serves blobs by hash.
        _server = new LoopbackHttpServer(context =>
        {
            // The build name is taken as the second-to-last path segment, and a blob is looked up
            // by its last segment, which is the content hash.
            var path = context.Request.Url!.AbsolutePath;
            var slug = path.Split('/')[^2];
            if (path.StartsWith("/api/v1/update/manifest/") && _manifests.TryGetValue(slug, out var manifest))
                return LoopbackHttpServer.RespondAsync(context, 200, manifest);
            if (path.StartsWith("/blobs/") && _blobs.TryGetValue(path.Split('/')[^1], out var blob))
                return LoopbackHttpServer.RespondAsync(context, 200, blob);
            // Unknown manifests and unserved hashes get a 404, which the failure test relies on.
            return LoopbackHttpServer.RespondAsync(context, 404);
        });
    }

    /// <summary>
    /// Registers each file's content under its SHA-256 so that the server can serve it, then
    /// returns the same list for use in manifests and for seeding the game folder.
    /// </summary>
    private (string Path, string Content)[] Build(params (string Path, string Content)[] files)
    {
        foreach (var (_, content) in files) _blobs[TestSigner.Sha256(content)] = content;
        return files;
    }

    [Fact]
    public async Task Switch_downloads_changed_files_and_removes_the_old_builds_own_files()
    {
        // Three files are identical in both builds. handling.cfg changes, std-only.txd exists only
        // in standard, and hd.txd exists only in graphics.
        var standard = Build(("gta_sa.exe", "exe"), ("samp.dll", "dll"), ("models/shared.img", "shared"),
            ("models/std-only.txd", "standard textures"), ("data/handling.cfg", "standard handling"));
        var graphics = Build(("gta_sa.exe", "exe"), ("samp.dll", "dll"), ("models/shared.img", "shared"),
            ("models/hd.txd", "hd textures"), ("data/handling.cfg", "graphics handling"));
        _manifests["graphics"] = _signer.SignedManifest("3.1.0", graphics);
        foreach (var (path, content) in standard) _game.Write(path, content);
        // This file is in neither manifest, so the switch must leave it in place.
        _game.Write("screenshots/me.png", "user's own file");

        var settings = new DictionarySettingsService();
        settings.Settings.GamePath = _game.Path;
        settings.Settings.ActiveBuild = "standard";
        var manifests = new ManifestService(
            new R2StorageProvider(new HttpClient(), NullLogger<R2StorageProvider>.Instance, _server.Url + "/api/v1", _server.Url),
            new HttpClient(), NullLogger<ManifestService>.Instance, new RsaSignatureService(_signer.PublicKeyPem),
            settings, localManifestDirectory: _game.Path);
        // The saved standard manifest tells the switcher which files the old build owns and what
        // they hash to.
        await manifests.SaveLocalManifestAsync(
            System.Text.Json.JsonSerializer.Deserialize<Models.GameManifest>(_signer.SignedManifest("3.0.0", standard))!, "standard");
        var switcher = new BuildSwitcherService(manifests,
            new ChunkedDownloadService(new HttpClient(), NullLogger<ChunkedDownloadService>.Instance),
            new R2StorageProvider(new HttpClient(), NullLogger<R2StorageProvider>.Instance, _server.Url + "/api/v1", _server.Url),
            settings, NullLogger<BuildSwitcherService>.Instance);
        var steps = new List<Services.Abstractions.SwitchProgress>();

        await switcher.SwitchToBuildAsync("graphics", new SyncProgress<Services.Abstractions.SwitchProgress>(steps.Add));

        string Read(string path) => File.ReadAllText(Path.Combine(_game.Path, path));
        Assert.Equal("hd textures", Read("models/hd.txd"));
        Assert.Equal("graphics handling", Read("data/handling.cfg"));
        Assert.Equal("shared", Read("models/shared.img"));
        Assert.False(File.Exists(Path.Combine(_game.Path, "models/std-only.txd")));
        Assert.Equal("user's own file", Read("screenshots/me.png"));
        // Only hd.txd and the changed handling.cfg are fetched; the three identical files are
        // reused from disk.
        Assert.Equal(2, _server.Requests.Count(r => r.Path.StartsWith("/blobs/")));
        Assert.Equal(2, steps[^1].FilesTotal);
        Assert.Equal("graphics", settings.Settings.ActiveBuild);
        // Checks the persisted value as well as the in-memory setting.
        Assert.Equal("graphics", settings.Values["ActiveBuild"]);
        Assert.Equal("3.1.0", settings.Settings.InstalledBuilds["graphics"]);
        Assert.Equal("3.1.0", (await manifests.GetLocalManifestAsync("graphics"))!.Version);
        Assert.Equal("3.0.0", (await manifests.GetLocalManifestAsync("standard"))!.Version);
    }

    [Fact]
    public async Task Unknown_slug_or_failed_download_leaves_the_active_build()
    {
        // The manifest lists a blob the server never serves, so its download fails with a 404.
        _manifests["graphics"] = _signer.SignedManifest("3.1.0", ("missing-blob.bin", "never served"));
        var settings = new DictionarySettingsService();
        settings.Settings.GamePath = _game.Path;
        // The API-hosted provider: blobs come from its download base.
        var storage = new NginxStorageProvider(new HttpClient(), NullLogger<NginxStorageProvider>.Instance, _server.Url + "/api/v1", _server.Url + "/files");
        var switcher = new BuildSwitcherService(
            new ManifestService(storage, new HttpClient(), NullLogger<ManifestService>.Instance,
                new RsaSignatureService(_signer.PublicKeyPem), settings, localManifestDirectory: _game.Path),
            new ChunkedDownloadService(new HttpClient(), NullLogger<ChunkedDownloadService>.Instance),
            storage, settings, NullLogger<BuildSwitcherService>.Instance);

        // "ultra" has no manifest on the server.
        await Assert.ThrowsAsync<ArgumentException>(() => switcher.SwitchToBuildAsync("ultra"));
        var failure = await Assert.ThrowsAsync<IOException>(() => switcher.SwitchToBuildAsync("graphics"));

        Assert.Contains("404", failure.Message);
        Assert.Contains(_server.Requests, r => r.Path == "/files/" + TestSigner.Sha256("never served"));
        // The active build is never set here, so it is still the settings default after both
        // failures.
        Assert.Equal("standard", settings.Settings.ActiveBuild);
        // Neither failed switch persisted anything.
        Assert.False(settings.Values.ContainsKey("ActiveBuild"));
    }

    public void Dispose()
    {
        _server.Dispose();
        _game.Dispose();
    }
}
