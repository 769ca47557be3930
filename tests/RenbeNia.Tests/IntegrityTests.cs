/*
 * Checks the integrity verifier and the component policy against real files in a throwaway game
 * folder. Each test writes files to disk, builds a GameManifest from Entry records, then asserts
 * on the counts and path lists the services return. The CEF test also hands the policy's inactive
 * list to ManifestService for deletion.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RenbeNia.Helpers;
using RenbeNia.Models;
using RenbeNia.Services.Implementations;
using Xunit;

namespace RenbeNia.Tests;

public class IntegrityTests : IDisposable
{
    private readonly TempDir _game = new();

    /// <summary>
    /// Builds an entry whose hash and size match the given text. Size uses the string length, which
    /// equals the byte count only for ASCII content like the text these tests use.
    /// </summary>
    private static FileManifestEntry Entry(string path, string content, string? component = null) =>
        new() { Path = path, Hash = TestSigner.Sha256(content), Size = content.Length, Component = component };

    [Fact]
    public async Task Verify_reports_valid_missing_corrupted_and_unreadable_files_and_lists_all_but_the_valid_for_repair()
    {
        // wrong-hash.dat gets "evil", four characters like the expected "good", so only its hash
        // differs. wrong-size.dat differs from its entry in length.
        _game.Write("ok.dat", "good");
        _game.Write("wrong-size.dat", "much longer content");
        _game.Write("wrong-hash.dat", "evil");
        _game.Write("locked.dat", "good");
        // Held open with no sharing, so the hash cannot read it though its size is right.
        using var locked = new FileStream(Path.Combine(_game.Path, "locked.dat"), FileMode.Open, FileAccess.Read, FileShare.None);
        var manifest = new GameManifest
        {
            Version = "1.0.0",
            Files = new[] { Entry("ok.dat", "good"), Entry("wrong-size.dat", "short"), Entry("wrong-hash.dat", "good"), Entry("gone.dat", "x"), Entry("sa.log", "log"), Entry("locked.dat", "good") },
        };

        // The locked stream is a using declaration, so it stays open through this verify call and
        // closes only when the test ends.
        var report = await new IntegrityService(NullLogger<IntegrityService>.Instance).VerifyIntegrityAsync(_game.Path, manifest);

        // Six entries give a total of five because sa.log is expected not to be counted at all.
        // The unreadable locked.dat counts as corrupted next to the two mismatches, so 1 valid + 3
        // corrupted + 1 missing = 5.
        Assert.Equal(5, report.TotalFiles);
        Assert.Equal(1, report.ValidFiles);
        Assert.Equal(3, report.CorruptedFiles);
        Assert.Equal(1, report.MissingFiles);
        // Order() sorts the paths, so the assertion does not depend on the order in which the
        // report lists them.
        Assert.Equal(new[] { "gone.dat", "locked.dat", "wrong-hash.dat", "wrong-size.dat" }, report.FilesToRepair.Select(f => f.Path).Order());
    }

    [Fact]
    public async Task Cef_setting_splits_the_manifest_and_inactive_files_are_removed()
    {
        // The component tags "CEF" and "cef" differ only in case. With CEF on, all three entries
        // are expected to be active, so the policy has to match component names ignoring case.
        var manifest = new GameManifest
        {
            Version = "1.0.0",
            Files = new[] { Entry("gta_sa.exe", "exe"), Entry("cef/libcef.dll", "cef", "CEF"), Entry("cef/ui.pak", "pak", "cef") },
        };
        _game.Write("gta_sa.exe", "exe");
        _game.Write("cef/libcef.dll", "cef");
        var off = ComponentPolicy.EnabledComponents(new LauncherSettings { CefEnabled = false });
        var on = ComponentPolicy.EnabledComponents(new LauncherSettings { CefEnabled = true });

        Assert.Equal(new[] { "gta_sa.exe" }, ComponentPolicy.ActiveFiles(manifest, off).Select(f => f.Path));
        Assert.Equal(3, ComponentPolicy.ActiveFiles(manifest, on).Count);
        Assert.Empty(ComponentPolicy.InactiveFiles(manifest, on));

        // Only libcef.dll was written to disk, so of the two inactive entries just that one comes
        // back as removed; the absent ui.pak is passed over without error.
        var inactive = ComponentPolicy.InactiveFiles(manifest, off);
        // The storage provider and signature service are passed as null!, so this relies on
        // deletion touching neither of them.
        var service = new ManifestService(null!, new HttpClient(), NullLogger<ManifestService>.Instance, null!, localManifestDirectory: _game.Path);
        var removed = await service.DeleteFilesIfPresentAsync(inactive, _game.Path);

        Assert.Equal(new[] { "cef/libcef.dll" }, removed);
        Assert.True(File.Exists(Path.Combine(_game.Path, "gta_sa.exe")));
    }

    public void Dispose() => _game.Dispose();
}
