namespace RenbeNia;

/// <summary>
/// Server connection configuration
/// </summary>
public static class AppConfig
{
    /// <summary>
    /// Game server address
    /// </summary>
    public const string ServerIp = "samp.launcher.example";

    /// <summary>
    /// Game server port - SA-MP default is 7777
    /// </summary>
    public const int ServerPort = 7777;

    /// <summary>
    /// Server status poll interval in milliseconds
    /// </summary>
    public const int ServerPollIntervalMs = 8000;

    /// <summary>
    /// Maximum backoff interval for server polling
    /// </summary>
    public const int ServerPollBackoffMaxMs = 30000;

    /// <summary>
    /// Standard client build slug
    /// </summary>
    public const string StandardBuildSlug = "standard";

    /// <summary>
    /// Graphics client build slug
    /// </summary>
    public const string GraphicsBuildSlug = "graphics";

    /// <summary>
    /// Update check URL for Velopack
    /// </summary>
    public const string UpdateUrl = "https://releases.launcher.example";

    /// <summary>
    /// Primary API endpoint for game manifests
    /// </summary>
    public const string ApiBaseUrl = "https://api.launcher.example/api/v1";

    /// <summary>
    /// Download base URL for game files
    /// </summary>
    public const string DownloadBaseUrl = "https://api.launcher.example/files";
    /// <summary>
    /// CDN base URL for direct URL strategy
    /// </summary>
    public const string CdnBaseUrl = "https://cdn.launcher.example";

    /// <summary>
    /// Enables log ingestion (separate from telemetry)
    /// </summary>
    public const bool LogIngestEnabled = true;

    /// <summary>
    /// Log ingestion URL
    /// </summary>
    public const string LogIngestUrl = "https://api.launcher.example/api/v1/telemetry/logs";

    /// <summary>
    /// Telemetry ingestion URL
    /// </summary>
    public const string TelemetryIngestUrl = "https://api.launcher.example/api/v1/telemetry/ingest";

    /// <summary>
    /// Telemetry ingestion Bearer key.
    /// </summary>
    public const string TelemetryIngestKey = "";

    /// <summary>
    /// Registry key used for launcher settings persistence
    /// </summary>
    public const string RegistryKey = @"Software\BrataVia";

    /// <summary>
    /// Registry key used for SA-MP game configuration
    /// </summary>
    public const string SampRegistryKey = @"Software\SAMP";

    /// <summary>
    /// Manifest file name
    /// </summary>
    public const string ManifestFileName = "manifest.json";

    /// <summary>
    /// Allow unsigned manifests - ONLY for development
    /// Set to false for production builds
    /// </summary>
    public const bool AllowUnsignedManifest = false;

    /// <summary>
    /// Allow unsigned releases - ONLY for development
    /// Set to false for production builds
    /// </summary>
    public const bool AllowUnsignedRelease = false;

    /// <summary>
    /// Launcher application name
    /// </summary>
    public const string AppName = "RenbeNia";

    /// <summary>
    /// Launcher application version
    /// </summary>
    public const string AppVersion = "1.0.0";
}
