namespace RenbeNia.Services.Implementations;

using Microsoft.Extensions.Logging;
using RenbeNia.Helpers;
using RenbeNia.Models;
using RenbeNia.Services.Abstractions;

public partial class BuildSwitcherService
{
    /// <summary>
    /// Brings the game folder to the build's latest manifest: downloads the enabled files that
    /// differ on disk, removes the files only the previous build listed, then records the build
    /// as active and installed. Any failed download throws and leaves the settings as they were.
    /// </summary>
    public async Task SwitchToBuildAsync(string buildSlug, IProgress<SwitchProgress>? progress = null, CancellationToken ct = default)
    {
        if (!BuildsConfig.Slugs.Contains(buildSlug))
            throw new ArgumentException($"Unknown build '{buildSlug}'", nameof(buildSlug));

        var settings = _settingsService.Settings;
        var gamePath = settings.GamePath;
        var previousSlug = settings.ActiveBuild;
        _logger.LogInformation("Switching build {From} -> {To} in {Path}", previousSlug, buildSlug, gamePath);

        var manifest = await _manifestService.GetLatestManifestAsync(buildSlug, ct);
        var enabledFiles = manifest with { Files = ComponentPolicy.ActiveFiles(manifest, ComponentPolicy.EnabledComponents(settings)) };
        var queue = await _manifestService.GetDownloadQueueAsync(enabledFiles, gamePath, ct);

        for (var i = 0; i < queue.Count; i++)
        {
            var file = queue[i];
            var url = await _storageProvider.GetDownloadUrlAsync(file.Hash, ct)
                ?? throw new InvalidOperationException($"No download URL for '{file.Path}'");
            var result = await _downloadService.DownloadFileAsync(url, Path.Combine(gamePath, file.Path), file.Size, file.Hash, null, ct);
            if (!result.Success)
                throw new IOException($"Не вдалося завантажити '{file.Path}': {result.ErrorMessage}");
            progress?.Report(new SwitchProgress(i + 1, queue.Count, file.Path, (i + 1) * 100.0 / queue.Count));
        }

        var previousManifest = await _manifestService.GetLocalManifestAsync(previousSlug, ct);
        if (previousManifest is not null && previousSlug != buildSlug)
            await _manifestService.CleanupOrphanFilesAsync(previousManifest, manifest, gamePath, ct);
        await _manifestService.SaveLocalManifestAsync(manifest, buildSlug, ct);

        settings.ActiveBuild = buildSlug;
        settings.InstalledBuilds[buildSlug] = manifest.Version;
        await _settingsService.SaveAsync(ct);
        _logger.LogInformation("Switched to build {Build} (v{Version}, {Count} file(s) downloaded)", buildSlug, manifest.Version, queue.Count);
    }
}
