/*
 * Keeps the manifest, download, storage, settings and logger dependencies passed to the
 * constructor, and lists the switchable builds straight from the static build configuration.
 */
namespace RenbeNia.Services.Implementations;

using Microsoft.Extensions.Logging;
using RenbeNia.Services.Abstractions;
using RenbeNia.Models;

public partial class BuildSwitcherService : IBuildSwitcherService
{
    private readonly IManifestService _manifestService;
    private readonly IDownloadService _downloadService;
    private readonly IStorageProvider _storageProvider;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<BuildSwitcherService> _logger;

    public BuildSwitcherService(
        IManifestService manifestService,
        IDownloadService downloadService,
        IStorageProvider storageProvider,
        ISettingsService settingsService,
        ILogger<BuildSwitcherService> logger)
    {
        _manifestService = manifestService;
        _downloadService = downloadService;
        _storageProvider = storageProvider;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Returns the same static list that BuildSizeCatalog prefetches sizes for, so any build's Slug
    /// from here can be passed to SizeFor.
    /// </summary>
    public IReadOnlyList<BuildInfo> GetAvailableBuilds() => BuildsConfig.Builds;
}
