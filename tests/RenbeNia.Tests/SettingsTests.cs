/*
 * Round-trips launcher settings through RegistrySettingsService with its registry swapped for a
 * dictionary. Passing one service's Values to a new service stands in for a restart. Each test
 * checks what LoadAsync restores, replaces or migrates.
 */
using Xunit;

namespace RenbeNia.Tests;

public class SettingsTests : IDisposable
{
    private readonly TempDir _game = new();

    [Fact]
    public async Task Saved_settings_load_back_on_a_fresh_service()
    {
        var first = new DictionarySettingsService();
        // Loading an empty store is expected to create an InstallId and store it as a GUID string.
        await first.LoadAsync();
        Assert.True(Guid.TryParse((string)first.Values["InstallId"], out _));
        var s = first.Settings;
        s.GamePath = _game.Path;
        s.Nickname = "Taras_Bulba";
        s.AutoUpdate = false;
        s.CefEnabled = true;
        s.TelemetryEnabled = false;
        s.ActiveBuild = "graphics";
        s.InstalledBuilds["graphics"] = "3.1.0";
        await first.SaveAsync();

        // The same dictionary object is shared, so the second service reads exactly what SaveAsync
        // wrote.
        var second = new DictionarySettingsService(first.Values);
        await second.LoadAsync();
        var loaded = second.Settings;

        Assert.Equal(_game.Path, loaded.GamePath);
        Assert.Equal("Taras_Bulba", loaded.Nickname);
        Assert.False(loaded.AutoUpdate);
        Assert.True(loaded.CefEnabled);
        Assert.False(loaded.TelemetryEnabled);
        // ActiveInstalledVersion is expected to come from InstalledBuilds keyed by ActiveBuild:
        // "graphics" gives "3.1.0".
        Assert.Equal("3.1.0", loaded.ActiveInstalledVersion);
        Assert.Equal(s.InstallId, loaded.InstallId);
    }

    [Fact]
    public async Task Drive_root_or_vanished_game_path_falls_back_to_the_default()
    {
        // A service that has not loaded still exposes the default GamePath, which serves as the
        // value to compare against.
        var defaults = new DictionarySettingsService().Settings.GamePath;

        // Path.GetPathRoot yields the drive root, such as "/" on Linux, and "gone" is never
        // created. Neither path is expected to survive loading.
        var root = new DictionarySettingsService(new() { ["GamePath"] = Path.GetPathRoot(_game.Path)! });
        await root.LoadAsync();
        var vanished = new DictionarySettingsService(new() { ["GamePath"] = Path.Combine(_game.Path, "gone") });
        await vanished.LoadAsync();

        Assert.Equal(defaults, root.Settings.GamePath);
        Assert.Equal(defaults, vanished.Settings.GamePath);
    }

    [Fact]
    public async Task Legacy_installed_version_moves_into_the_standard_build()
    {
        var service = new DictionarySettingsService(new() { ["InstalledVersion"] = "1.9.0" });

        await service.LoadAsync();
        await service.SaveAsync();

        Assert.Equal("1.9.0", service.Settings.InstalledBuilds["standard"]);
        // The migrated map is saved as a JSON string under InstalledBuilds.
        Assert.Contains("\"standard\":\"1.9.0\"", (string)service.Values["InstalledBuilds"]);
    }

    public void Dispose() => _game.Dispose();
}
