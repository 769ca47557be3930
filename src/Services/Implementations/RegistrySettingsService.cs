/*
 * Keeps one LauncherSettings object in memory and stores it as values under a per-user registry
 * subkey. The constructor fills in defaults, LoadAsync overwrites them from the registry,
 * SaveAsync writes them back, and Reset returns to defaults. LoadAsync and Reset always raise
 * SettingsChanged when they finish; SaveAsync raises it only when every write succeeds. Reads and
 * writes of the launcher's own values go through the two virtual accessors, so a subclass can swap
 * the storage. Flags are stored as integers 1/0, and the installed-builds map is stored as one
 * JSON string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using RenbeNia.Helpers;
using RenbeNia.Models;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.Services.Implementations;

/// <summary>
/// Implementation of ISettingsService using Windows Registry
/// </summary>
public class RegistrySettingsService : ISettingsService
{
    private readonly ILogger<RegistrySettingsService> _logger;
    /// <summary>
    /// Reset and a failed LoadAsync replace this object outright, so a caller still holding an
    /// earlier Settings reference won't see those changes; a successful LoadAsync changes the
    /// existing object in place.
    /// </summary>
    private LauncherSettings _settings;
    public LauncherSettings Settings => _settings;

    /// <summary>Raised after a settings load/save/reset completes.</summary>
    public event System.Action? SettingsChanged;

    /// <summary>
    /// Creates service and initializes default settings
    /// </summary>
    public RegistrySettingsService(ILogger<RegistrySettingsService> logger)
    {
        _logger = logger;
        // Defaults are in place before any load, so Settings is non-null even if LoadAsync is
        // never called.
        _settings = CreateDefaultSettings();
    }

    /// <summary>
    /// Creates default settings with current directory
    /// </summary>
    private LauncherSettings CreateDefaultSettings()
    {
        var exeDir = AppDomain.CurrentDomain.BaseDirectory;
        // The default GamePath depends on whether the executable directory looks like a Velopack
        // install; LoadAsync computes the same default again and compares the saved path against
        // it.
        return new LauncherSettings
        {
            GamePath = PathSafety.GetDefaultGamePath(exeDir, PathSafety.IsVelopackInstall(exeDir)),
            Nickname = string.Empty,
            ServerIp = "samp.game-server.example",
            ServerPort = AppConfig.ServerPort,
            AutoUpdate = true,
            Theme = "Dark"
        };
    }

    /// <summary>
    /// Gets a registry value
    /// </summary>
    protected virtual object? GetRegistryValue(string name)
    {
        // OpenSubKey returns null when the subkey doesn't exist, so on a fresh profile every read
        // yields null and LoadAsync falls back to its per-value defaults.
        using var key = Registry.CurrentUser.OpenSubKey("Software\\BrataVia");
        return key?.GetValue(name);
    }

    /// <summary>
    /// Sets a registry value
    /// </summary>
    protected virtual void SetRegistryValue(string name, object value)
    {
        // CreateSubKey creates the subkey on the first write or opens the existing one with write
        // access.
        using var key = Registry.CurrentUser.CreateSubKey("Software\\BrataVia");
        key?.SetValue(name, value);
    }

    /// <summary>
    /// Loads settings from registry
    /// </summary>
    public Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            // Each value falls back on its own: a missing value takes the ?? default, and a value
            // of the wrong registry type becomes null through the as cast.
            _settings.Nickname = GetRegistryValue("Nickname") as string ?? string.Empty;
            // A flag is true only when the stored number equals 1, so 0 or any other number means
            // false; a missing AutoUpdate counts as 1. A non-numeric string makes Convert.ToInt32
            // throw, which lands in the outer catch and resets everything.
            _settings.AutoUpdate = Convert.ToInt32(GetRegistryValue("AutoUpdate") ?? 1) == 1;
            _settings.AlwaysRunAsAdmin = Convert.ToInt32(GetRegistryValue("AlwaysRunAsAdmin") ?? 0) == 1;
            _settings.Theme = GetRegistryValue("Theme") as string ?? "Dark";
            _settings.ActiveBuild = GetRegistryValue("ActiveBuild") as string ?? "standard";
            _settings.TelemetryEnabled = Convert.ToInt32(GetRegistryValue("TelemetryEnabled") ?? 1) == 1;
            _settings.CefEnabled = Convert.ToInt32(GetRegistryValue("CefEnabled") ?? 0) == 1;
            _settings.CefAnnouncementShown = Convert.ToInt32(GetRegistryValue("CefAnnouncementShown") ?? 0) == 1;
            // A missing or non-GUID InstallId is replaced with a new one, which is also written to
            // the registry straight away.
            _settings.InstallId = EnsureInstallId(GetRegistryValue("InstallId") as string);

            // Installed builds dictionary (JSON). Migrate legacy InstalledVersion
            // to InstalledBuilds["standard"] when it is not there yet.
            var buildsJson = GetRegistryValue("InstalledBuilds") as string;
            if (!string.IsNullOrEmpty(buildsJson))
            {
                try
                {
                    // A stored JSON literal null deserializes to null, hence the empty-dictionary
                    // fallback.
                    _settings.InstalledBuilds = JsonSerializer.Deserialize<Dictionary<string, string>>(buildsJson) ?? new Dictionary<string, string>();
                }
                catch (JsonException ex)
                {
                    // Malformed JSON clears only the builds map; loading continues instead of
                    // reaching the outer catch.
                    _logger.LogWarning(ex, "Failed to parse InstalledBuilds JSON, resetting");
                    _settings.InstalledBuilds = new Dictionary<string, string>();
                }
            }
            else
            {
                _settings.InstalledBuilds = new Dictionary<string, string>();
            }

            var legacyVersion = GetRegistryValue("InstalledVersion") as string;
            // The legacy value only fills a missing "standard" entry, so an existing JSON entry
            // wins. The legacy value is not deleted, and the migrated map reaches the registry
            // only on the next SaveAsync.
            if (!string.IsNullOrEmpty(legacyVersion) && !_settings.InstalledBuilds.ContainsKey("standard"))
            {
                _logger.LogInformation("Migrating legacy InstalledVersion '{Version}' into InstalledBuilds['{Build}']",
                    legacyVersion, "standard");
                _settings.InstalledBuilds["standard"] = legacyVersion;
            }

            // Validate GamePath — reset to default if drive-root (unsafe) or missing
            var savedPath = GetRegistryValue("GamePath") as string;
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            var defaultPath = PathSafety.GetDefaultGamePath(exeDir, PathSafety.IsVelopackInstall(exeDir));
            // The checks run in this order: empty, or equal to the default ignoring case, gives
            // the default; a drive root resets even if it exists; an existing directory is kept;
            // anything else resets.
            if (string.IsNullOrEmpty(savedPath) || string.Equals(savedPath, defaultPath, StringComparison.OrdinalIgnoreCase))
            {
                _settings.GamePath = defaultPath;
            }
            else if (PathSafety.IsDriveRoot(savedPath))
            {
                _logger.LogWarning(
                    "Saved GamePath {SavedPath:l} is a drive root (unsafe), resetting to default {DefaultPath:l}",
                    savedPath, defaultPath);
                _settings.GamePath = defaultPath;
            }
            else if (Directory.Exists(savedPath))
            {
                _settings.GamePath = savedPath;
            }
            else
            {
                _logger.LogWarning(
                    "Saved GamePath {SavedPath:l} not found, resetting to default {DefaultPath:l}",
                    savedPath, defaultPath);
                _settings.GamePath = defaultPath;
            }

            // If nickname wasn't saved, try to read from SAMP registry
            if (string.IsNullOrEmpty(_settings.Nickname))
            {
                // Only consulted when the launcher's own Nickname is empty; a failed or missing
                // read there leaves the nickname empty.
                _settings.Nickname = GetSampNickname() ?? string.Empty;
            }

            // Server address and port are never read from the registry and SaveAsync never writes
            // them, so these fixed values always apply after a load.
            _settings.ServerIp = "samp.game-server.example";
            _settings.ServerPort = AppConfig.ServerPort;

            _logger.LogInformation("Settings loaded from registry");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load settings from registry");
            // Any failure throws away partly loaded values by replacing the whole object with
            // defaults; no exception reaches the caller, and SettingsChanged is still raised
            // below.
            _settings = CreateDefaultSettings();
        }

        SettingsChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A valid stored GUID is normalized to the lowercase hyphenated "D" form, e.g. a braced or
    /// uppercase value comes back as 8-4-4-4-12 lowercase. The normalized form is written back only
    /// on the next SaveAsync.
    /// </summary>
    private string EnsureInstallId(string? stored)
    {
        if (!string.IsNullOrEmpty(stored) && Guid.TryParse(stored, out var parsed))
        {
            return parsed.ToString("D");
        }

        var generated = Guid.NewGuid().ToString("D");
        try
        {
            SetRegistryValue("InstallId", generated);
        }
        catch (Exception ex)
        {
            // A failed write is logged rather than thrown, so loading still gets an id, and
            // SaveAsync will try to store it again.
            _logger.LogWarning(ex, "Failed to persist generated InstallId");
        }
        return generated;
    }

    private string? GetSampNickname()
    {
        try
        {
            // Reads a different HKCU subkey directly rather than through the virtual accessors;
            // any exception, such as a denied access, is swallowed and reported as null.
            using var key = Registry.CurrentUser.OpenSubKey("Software\\SAMP");
            return key?.GetValue("PlayerName") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saves settings to registry
    /// </summary>
    public Task SaveAsync(CancellationToken ct = default)
    {
        try
        {
            // Values are written one at a time, so a failure partway leaves the earlier values
            // already stored; the exception is logged and rethrown, and SettingsChanged is not
            // raised.
            SetRegistryValue("GamePath", _settings.GamePath);
            SetRegistryValue("Nickname", _settings.Nickname ?? string.Empty);
            // Flags are written as 1 or 0, matching the "== 1" read in LoadAsync.
            SetRegistryValue("AutoUpdate", _settings.AutoUpdate ? 1 : 0);
            SetRegistryValue("AlwaysRunAsAdmin", _settings.AlwaysRunAsAdmin ? 1 : 0);
            SetRegistryValue("Theme", _settings.Theme ?? "Dark");
            SetRegistryValue("ActiveBuild", _settings.ActiveBuild);
            SetRegistryValue("TelemetryEnabled", _settings.TelemetryEnabled ? 1 : 0);
            SetRegistryValue("CefEnabled", _settings.CefEnabled ? 1 : 0);
            SetRegistryValue("CefAnnouncementShown", _settings.CefAnnouncementShown ? 1 : 0);
            // An empty InstallId is skipped, which keeps whatever id is already stored.
            if (!string.IsNullOrEmpty(_settings.InstallId))
            {
                SetRegistryValue("InstallId", _settings.InstallId);
            }
            // The builds map is stored as a single JSON string, the format LoadAsync parses; the
            // legacy InstalledVersion value is left untouched.
            SetRegistryValue("InstalledBuilds", JsonSerializer.Serialize(_settings.InstalledBuilds));

            _logger.LogInformation("Settings saved to registry");
            SettingsChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings to registry");
            throw;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resets settings to default
    /// </summary>
    public void Reset()
    {
        // Reset changes only the in-memory settings; the registry keeps the old values until
        // SaveAsync runs.
        _settings = CreateDefaultSettings();
        // Defaults always have an empty nickname, so the fallback read is unconditional here,
        // unlike in LoadAsync.
        _settings.Nickname = GetSampNickname() ?? string.Empty;
        SettingsChanged?.Invoke();
        _logger.LogInformation("Settings reset to defaults");
    }
}
