/*
 * Holds the launcher's persisted preferences as JSON: game path, player and server details,
 * telemetry, theme and admin flags. It also tracks which game build is active and which version of
 * each build is installed.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenbeNia.Models;

public class LauncherSettings
{
    [JsonPropertyName("gamePath")]
    public string GamePath { get; set; } = string.Empty;
    
    [JsonPropertyName("nickname")]
    public string Nickname { get; set; } = string.Empty;
    
    [JsonPropertyName("serverIp")]
    public string ServerIp { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to AppConfig.ServerPort, so a settings file without "serverPort" still points at
    /// the project's port.
    /// </summary>
    [JsonPropertyName("serverPort")]
    public int ServerPort { get; set; } = AppConfig.ServerPort;

    [JsonPropertyName("autoUpdate")]
    public bool AutoUpdate { get; set; } = true;

    // Deprecated: kept for backward-compatible JSON migration of older settings.
    // Per-build versions are read via InstalledBuilds / ActiveInstalledVersion.
    [JsonPropertyName("installedVersion")]
    [System.Obsolete("Use InstalledBuilds instead. Present for backward-compat JSON migration.")]
    public string? InstalledVersion { get; set; }

    // Telemetry settings:
    // - TelemetryEnabled: user opt-in/opt-out toggle (default ON)
    // - InstallId: anonymous install identifier
    [JsonPropertyName("telemetryEnabled")]
    public bool TelemetryEnabled { get; set; } = true;

    /// <summary>
    /// Empty by default and never filled in here, so an empty value means no identifier has been
    /// assigned yet.
    /// </summary>
    [JsonPropertyName("installId")]
    public string InstallId { get; set; } = string.Empty;

    [JsonPropertyName("cefEnabled")]
    public bool CefEnabled { get; set; } = false;

    [JsonPropertyName("cefAnnouncementShown")]
    public bool CefAnnouncementShown { get; set; } = false;

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "Dark";

    [JsonPropertyName("alwaysRunAsAdmin")]
    public bool AlwaysRunAsAdmin { get; set; } = false;

    [JsonPropertyName("activeBuild")]
    public string ActiveBuild { get; set; } = BuildsConfig.DefaultSlug;

    /// <summary>
    /// Maps a build slug to its installed version string; a build with no key is treated as not
    /// installed.
    /// </summary>
    [JsonPropertyName("installedBuilds")]
    public Dictionary<string, string> InstalledBuilds { get; set; } = new();

    /// <summary>
    /// Not saved, only derived. If ActiveBuild is "graphics" and only "standard" has an entry, this
    /// gives null.
    /// </summary>
    [JsonIgnore]
    public string? ActiveInstalledVersion =>
        InstalledBuilds.TryGetValue(ActiveBuild, out var v) ? v : null;
}
