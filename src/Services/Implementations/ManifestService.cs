/*
 * Fetches, verifies, caches and applies game manifests. A remote manifest's URL comes from the
 * storage provider; the manifest is downloaded over HTTP and parsed from JSON, then rejected
 * unless the signature service accepts its exact raw text. Local copies are stored as
 * manifest.json or manifest_<slug>.json in a directory resolved on each call: the constructor
 * override, else the configured game path, else the legacy Game folder. On first read, a cache is
 * moved once out of the legacy folder. A manifest then drives disk work under a game path: hashing
 * files to build a download queue, deleting entries dropped between two manifests, listing
 * untracked files, and deleting a given list of entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RenbeNia.Models;
using RenbeNia.Services.Abstractions;
using RenbeNia.Services.Security;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeNia.Services.Implementations
{
    public class ManifestService : IManifestService
    {
        private readonly IStorageProvider _storageProvider;
        private readonly HttpClient _httpClient;
        private readonly ILogger<ManifestService> _logger;
        private readonly ISignatureService _signatureService;
        /// <summary>
        /// Optional; when absent, GetLocalManifestDir never sees a game path and uses the override
        /// or the legacy folder.
        /// </summary>
        private readonly ISettingsService? _settingsService;
        // Test-only override; when null the local dir resolves from the
        // player-chosen game path at call time (see GetLocalManifestDir)
        private readonly string? _localManifestDirOverride;
        // Old install layout (<launcher>\Game) — read-only fallback/migration
        // source for manifests cached before the install path changed
        private readonly string _legacyManifestDir;
        // Files the launcher writes/reads at the install root (crash-recovery
        // markers, local manifest caches) — never treated as downloadable content
        private static bool IsProtectedFile(string fileName)
        {
            if (fileName.Equals(".bratavia-download-pending", StringComparison.OrdinalIgnoreCase))
                return true;
            if (fileName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
                return true;
            // Matches per-build caches written by GetLocalManifestPath, e.g. manifest_beta.json,
            // and ignores case, so MANIFEST_BETA.JSON also counts.
            return fileName.StartsWith("manifest_", StringComparison.OrdinalIgnoreCase) &&
                   fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        }

        public ManifestService(
            IStorageProvider storageProvider,
            HttpClient httpClient,
            ILogger<ManifestService> logger,
            ISignatureService signatureService,
            ISettingsService? settingsService = null,
            string? localManifestDirectory = null,
            string? legacyManifestDirectory = null)
        {
            _storageProvider = storageProvider;
            _httpClient = httpClient;
            _logger = logger;
            _signatureService = signatureService;
            _settingsService = settingsService;
            _localManifestDirOverride = localManifestDirectory;
            // Defaults to a Game folder under the application's base directory.
            _legacyManifestDir = legacyManifestDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game");
        }

        // Manifests and crash markers live at the install root next to the
        // game files, no longer the launcher exe directory.
        // Resolved at call time from settings so a changed install path is
        // always honored; falls back to the legacy location before any path
        // is configured
        private string GetLocalManifestDir()
        {
            // The override wins outright, so no settings read or legacy fallback happens when it
            // is set.
            if (_localManifestDirOverride != null)
                return _localManifestDirOverride;

            var gamePath = _settingsService?.Settings.GamePath;
            // A null or empty GamePath, e.g. before the player picks one, falls back to the legacy
            // folder.
            return !string.IsNullOrEmpty(gamePath) ? gamePath : _legacyManifestDir;
        }

        private string GetLocalManifestPath(string? buildSlug)
        {
            // Example: slug "beta" gives <dir>/manifest_beta.json; a null slug gives
            // <dir>/manifest.json, so each build keeps its own cache.
            return Path.Combine(GetLocalManifestDir(), buildSlug != null ? $"manifest_{buildSlug}.json" : "manifest.json");
        }

        // Legacy manifest location. Only consulted when the current install root
        // differs from the legacy Game\ directory
        private string GetLegacyManifestPath(string? buildSlug)
        {
            return Path.Combine(_legacyManifestDir, buildSlug != null ? $"manifest_{buildSlug}.json" : "manifest.json");
        }

        public async Task<GameManifest> GetLatestManifestAsync(string? buildSlug = null, CancellationToken ct = default)
        {
            // When a slug is given, both providers build a per-build latest URL and do not use the
            // "latest" version argument.
            var manifestUrl = await _storageProvider.GetManifestUrlAsync("latest", buildSlug, ct);
            
            _logger.LogInformation("Fetching manifest from {Url}", manifestUrl);

            try
            {
                // 5xx is retried 3x with 1/2/4s backoff before surfacing as ServerUnavailable
                HttpResponseMessage? response = null;
                // Trace: a 5xx on attempt 0 waits 1s, a 5xx on attempt 1 waits 2s, and a 5xx on
                // attempt 2 throws ServerUnavailableException, so at most three requests are sent.
                // Any status below 500 leaves the loop at once.
                for (var attempt = 0; ; attempt++)
                {
                    response = await _httpClient.GetAsync(manifestUrl, ct);
                    if ((int)response.StatusCode < 500) break;
                    // The discarded 5xx response is disposed before the next request or the throw,
                    // since only the final response is read.
                    response.Dispose();
                    if (attempt >= 2)
                        throw new Helpers.ServerUnavailableException("Сервіс тимчасово недоступний (помилка сервера).");
                    _logger.LogWarning("Manifest fetch got {Status}; retry {Attempt}/3", (int)response.StatusCode, attempt + 1);
                    await Task.Delay(TimeSpan.FromSeconds(1 << attempt), ct);
                }
                // Non-5xx failures such as 404 throw HttpRequestException here, which the handler
                // below classifies.
                response.EnsureSuccessStatusCode();
                
                // The signature is checked against this exact text, so the raw string is kept
                // rather than re-serialized from the parsed object.
                var manifestJson = await response.Content.ReadAsStringAsync(ct);
                _logger.LogDebug("Received manifest JSON: {Json}", manifestJson);
                
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // A body of the JSON literal null deserializes to null and is turned into an
                // exception here.
                var manifest = JsonSerializer.Deserialize<GameManifest>(manifestJson, options) 
                    ?? throw new InvalidOperationException("Failed to parse manifest");

                // Parsing must come first because the signature value is read from the parsed
                // manifest, while the check itself covers the raw JSON.
                VerifySignatureOrThrow(manifestJson, manifest);

                _logger.LogInformation("Fetched manifest version {Version} with {FileCount} files", 
                    manifest.Version, manifest.Files.Count);
                
                return manifest;
            }
            catch (HttpRequestException networkEx)
            {
                // DNS failures become a distinct exception type so callers can tell them apart;
                // other HTTP errors are rethrown unchanged.
                if (IsNameResolutionFailure(networkEx))
                {
                    _logger.LogWarning("DNS failure fetching manifest from {Url}", manifestUrl);
                    throw new Helpers.NameResolutionException(
                        "Не вдалося визначити адресу сервера (DNS).", networkEx);
                }
                _logger.LogError(networkEx, "HTTP error fetching manifest from {Url}", manifestUrl);
                throw;
            }
            catch (JsonException jsonEx)
            {
                _logger.LogError(jsonEx, "JSON parsing error for manifest");
                throw;
            }
        }

        private static bool IsNameResolutionFailure(Exception ex)
        {
            // Checks the typed request error first, then walks the exception itself and every
            // inner exception for a socket HostNotFound code.
            if (ex is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError })
                return true;
            for (var inner = ex; inner != null; inner = inner.InnerException)
            {
                if (inner is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound })
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Makes a single request with no 5xx retry or DNS mapping. It uses default serializer
        /// options, so JSON property names must match in case.
        /// </summary>
        public async Task<GameManifest> GetManifestAsync(string version, CancellationToken ct = default)
        {
            var manifestUrl = await _storageProvider.GetManifestUrlAsync(version, null, ct);
            
            _logger.LogInformation("Fetching manifest version {Version} from {Url}", version, manifestUrl);

            var response = await _httpClient.GetAsync(manifestUrl, ct);
            response.EnsureSuccessStatusCode();
            
            var manifestJson = await response.Content.ReadAsStringAsync(ct);
            
            var manifest = JsonSerializer.Deserialize<GameManifest>(manifestJson)
                ?? throw new InvalidOperationException("Failed to parse manifest");

            VerifySignatureOrThrow(manifestJson, manifest);

            return manifest;
        }

        // Refuses to use a manifest unless its signature verifies
        private void VerifySignatureOrThrow(string json, GameManifest manifest)
        {
            // A null or empty signature is rejected before the verifier is called.
            if (string.IsNullOrEmpty(manifest.Signature))
            {
                _logger.LogError("Manifest signature is missing for version {Version} — refusing to use it.", manifest.Version);
                throw new InvalidOperationException("Manifest signature is missing. Refusing to trust unsigned manifest.");
            }

            // The verifier receives the raw JSON as fetched together with the signature string
            // taken from it.
            if (!_signatureService.VerifyManifestSignature(json, manifest.Signature))
            {
                _logger.LogError("Manifest signature verification FAILED for version {Version}", manifest.Version);
                throw new InvalidOperationException("Manifest signature is invalid. The file may have been tampered with.");
            }

            _logger.LogInformation("Manifest signature verified OK (version {Version})", manifest.Version);
        }

        public async Task<GameManifest?> GetLocalManifestAsync(string? buildSlug = null, CancellationToken ct = default)
        {
            var manifestPath = GetLocalManifestPath(buildSlug);

            // Migration is tried only without an override and only when no cache exists at the
            // target. An existing cache at the install root is therefore never replaced by a
            // legacy one.
            if (_localManifestDirOverride == null && !File.Exists(manifestPath))
            {
                // One-time move from the legacy Game\ folder into the install
                // root. Failure is non-fatal.
                TryMigrateLegacyManifest(buildSlug, manifestPath);
            }

            try
            {
                // Checked again because the migration above may have created the file or may have
                // failed.
                if (!File.Exists(manifestPath))
                {
                    _logger.LogDebug("No local manifest found at {Path}", manifestPath);
                    return null;
                }

                var json = await File.ReadAllTextAsync(manifestPath, ct);
                // Read or parse errors fall into the catch below and yield null, the same as a
                // missing file, so callers treat a corrupt cache as no cache.
                var manifest = JsonSerializer.Deserialize<GameManifest>(json);

                _logger.LogDebug("Loaded local manifest version {Version}", manifest?.Version);
                return manifest;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load local manifest from {Path}", manifestPath);
                return null;
            }
        }

        public async Task SaveLocalManifestAsync(GameManifest manifest, string? buildSlug = null, CancellationToken ct = default)
        {
            var manifestPath = GetLocalManifestPath(buildSlug);
            var dir = Path.GetDirectoryName(manifestPath);
            // The install root may not exist yet on a first save, so it is created before writing.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
            // Replaces any previous cache at the same path.
            await File.WriteAllTextAsync(manifestPath, json, ct);

            _logger.LogInformation("Saved manifest version {Version} to local cache at {Path}", manifest.Version, manifestPath);
        }

        /// <summary>
        /// Queues every entry whose local file is missing, hashes differently, or cannot be read.
        /// Mutable runtime files are skipped before any check.
        /// </summary>
        public async Task<IReadOnlyList<FileManifestEntry>> GetDownloadQueueAsync(
            GameManifest manifest, 
            string gamePath, 
            CancellationToken ct = default)
        {
            var filesToDownload = new List<FileManifestEntry>();

            foreach (var file in manifest.Files)
            {
                // Per-machine state (custom music) is never part of the shared manifest
                if (Helpers.ManagedFileFilter.IsMutableRuntimeFile(file.Path)) continue;

                // One escaping entry aborts the whole queue build instead of skipping that entry.
                if (!Helpers.PathSafety.IsInside(gamePath, file.Path))
                    throw new InvalidOperationException("Manifest entry resolves outside game path: '" + file.Path + "'");
                var localPath = Path.Combine(gamePath, file.Path);
                
                if (!File.Exists(localPath))
                {
                    filesToDownload.Add(file);
                    continue;
                }

                // Verify file hash
                try
                {
                    await using var stream = File.OpenRead(localPath);
                    using var sha256 = SHA256.Create();
                    var hashBytes = await sha256.ComputeHashAsync(stream, ct);
                    // Example: hash bytes 0xAB, 0x01 become "AB-01", then "ab01". The comparison
                    // below ignores case, so an uppercase manifest hash still matches.
                    var localHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                    
                    if (!string.Equals(localHash, file.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        filesToDownload.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    // A locked or unreadable file is queued for redownload rather than failing the
                    // scan.
                    _logger.LogWarning(ex, "Failed to verify {File}, adding to download queue", file.Path);
                    filesToDownload.Add(file);
                }
            }

            _logger.LogInformation("Found {Count} files to download", filesToDownload.Count);
            return filesToDownload;
        }

        /// <summary>
        /// Deletes files listed in the old manifest but absent from the new one, and returns the
        /// manifest paths it actually deleted.
        /// </summary>
        public async Task<IReadOnlyList<string>> CleanupOrphanFilesAsync(
            GameManifest? oldManifest,
            GameManifest newManifest,
            string gamePath,
            CancellationToken ct = default)
        {
            var deletedFiles = new List<string>();
            
            // With no previous manifest, such as on a fresh install, nothing is treated as an
            // orphan.
            if (oldManifest == null)
                return deletedFiles;

            // Lowercasing both sides makes the lookup case-insensitive; old "Data/A.pak" against
            // new "data/a.pak" is kept. Separators are not normalized here.
            var newFilePaths = new HashSet<string>(
                newManifest.Files.Select(f => f.Path.ToLowerInvariant()));

            foreach (var oldFile in oldManifest.Files)
            {
                // Mutable runtime files are never in the manifest; they must
                // survive manifest switches (custom music) and must not even
                // trip path validation on legacy absolute paths
                if (Helpers.ManagedFileFilter.IsMutableRuntimeFile(oldFile.Path)) continue;

                // Throwing stops the loop; files already deleted earlier in the loop stay deleted.
                if (!Helpers.PathSafety.IsInside(gamePath, oldFile.Path))
                    throw new InvalidOperationException("Old-manifest entry resolves outside game path: '" + oldFile.Path + "'");

                var oldPathLower = oldFile.Path.ToLowerInvariant();
                
                // If file is not in new manifest, it's an orphan
                if (!newFilePaths.Contains(oldPathLower))
                {
                    var localPath = Path.Combine(gamePath, oldFile.Path);
                    
                    if (File.Exists(localPath))
                    {
                        try
                        {
                            // A path is recorded only after the delete succeeds; a failed delete
                            // is logged and the loop moves to the next entry.
                            File.Delete(localPath);
                            deletedFiles.Add(oldFile.Path);
                            _logger.LogInformation("Deleted orphan file: {Path}", oldFile.Path);

                            // Try to remove empty parent directory
                            var parentDir = Path.GetDirectoryName(localPath);
                            if (parentDir != null)
                            {
                                // Walks upward, removing directories that the deletion left empty.
                                await CleanupEmptyDirectoriesAsync(parentDir, gamePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to delete orphan file: {Path}", oldFile.Path);
                        }
                    }
                }
            }

            if (deletedFiles.Count > 0)
            {
                _logger.LogInformation("Cleaned up {Count} orphan files", deletedFiles.Count);
            }

            return deletedFiles;
        }

        /// <summary>
        /// Reports, without deleting, every file under the game path that the manifest does not
        /// list, as forward-slash relative paths.
        /// </summary>
        public async Task<IReadOnlyList<string>> FindOrphanFilesAsync(
            GameManifest manifest, string gamePath, CancellationToken ct = default)
        {
            // A game path that does not exist yields an empty list instead of an enumeration
            // error.
            if (!Directory.Exists(gamePath))
                return Array.Empty<string>();

            // Manifest paths get forward slashes and are matched ignoring case, so "Data\a.pak" in
            // the manifest matches "data/a.pak" found on disk.
            var manifestPaths = new HashSet<string>(
                manifest.Files.Select(f => f.Path.Replace('\\', '/')),
                StringComparer.OrdinalIgnoreCase);

            var orphans = new List<string>();
            var rootFull = Path.GetFullPath(gamePath);
            // The recursive walk runs on the thread pool, and cancellation is checked once per
            // file.
            await Task.Run(() =>
            {
                foreach (var file in Directory.EnumerateFiles(rootFull, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    // Interrupted downloads leave .download temps that are not game content
                    if (file.EndsWith(".download", StringComparison.OrdinalIgnoreCase)) continue;

                    var name = Path.GetFileName(file);
                    // Only the file name is tested, so a protected name is skipped in any
                    // subfolder.
                    if (IsProtectedFile(name)) continue;
                    // Per-machine state (custom music) is never part of the manifest
                    if (Helpers.ManagedFileFilter.IsMutableRuntimeFile(name)) continue;

                    // Example: root C:\G and file C:\G\Data\a.pak give "Data/a.pak".
                    var relativePath = Path.GetRelativePath(rootFull, file).Replace('\\', '/');

                    if (!manifestPaths.Contains(relativePath))
                        orphans.Add(relativePath);
                }
            }, ct).ConfigureAwait(false);

            _logger.LogInformation("Orphan scan: {OrphanCount} file(s) on disk not in manifest", orphans.Count);
            return orphans;
        }

        // Moves the legacy Game\manifest*.json cache to the install root on
        // first read. No-op when there is nothing to migrate
        private void TryMigrateLegacyManifest(string? buildSlug, string targetPath)
        {
            var legacyPath = GetLegacyManifestPath(buildSlug);

            // Full paths are compared so that, when the install root is the legacy folder, a file
            // is not moved onto itself.
            if (string.Equals(Path.GetFullPath(legacyPath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
                return; // current install root IS the legacy folder

            if (!File.Exists(legacyPath)) return;

            try
            {
                var targetDir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetDir))
                    Directory.CreateDirectory(targetDir);

                // The file is moved, not copied, so afterwards the legacy copy is gone. If the
                // move fails, the legacy file stays and the caller finds no cache.
                File.Move(legacyPath, targetPath);
                _logger.LogInformation("Migrated manifest from legacy location {Old} to {New}", legacyPath, targetPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to migrate legacy manifest from {Old}", legacyPath);
            }
        }

        /// <summary>
        /// Deletes empty directories from the given one upward, stopping at the first missing or
        /// non-empty directory or on reaching the game root. Example: after deleting C:\G\a\b\f.pak
        /// with root C:\G, b is removed if empty, then a, and C:\G itself is kept. Any error ends
        /// the walk and is only logged.
        /// </summary>
        private Task CleanupEmptyDirectoriesAsync(string directory, string gameRoot)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Don't go above game root
                    while (!string.IsNullOrEmpty(directory) && 
                           directory.StartsWith(gameRoot, StringComparison.OrdinalIgnoreCase) && 
                           directory.Length > gameRoot.Length)
                    {
                        // Any file or subdirectory left inside stops the upward walk.
                        if (!Directory.Exists(directory) || Directory.EnumerateFileSystemEntries(directory).Any())
                            break;

                        Directory.Delete(directory);
                        _logger.LogDebug("Deleted empty directory: {Path}", directory);
                        // Moves to the parent, whose length shrinks until the loop condition stops
                        // at the root.
                        directory = Path.GetDirectoryName(directory)!;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not delete empty directory: {Path}", directory);
                }
            });
        }

        /// <summary>
        /// Deletes each listed entry that exists. Missing files are skipped silently, delete
        /// failures are logged and skipped, and cancellation is checked before each entry.
        /// </summary>
        public async Task<IReadOnlyList<string>> DeleteFilesIfPresentAsync(
            IReadOnlyList<FileManifestEntry> files, string gamePath, CancellationToken ct = default)
        {
            var deleted = new List<string>();
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                // Checked before deleting; an escaping entry aborts the remaining deletions.
                if (!Helpers.PathSafety.IsInside(gamePath, f.Path))
                    throw new InvalidOperationException("Manifest entry resolves outside game path (component-delete): '" + f.Path + "'");
                var local = Path.Combine(gamePath, f.Path);
                try
                {
                    if (File.Exists(local))
                    {
                        File.Delete(local);
                        deleted.Add(f.Path);
                        _logger.LogInformation("Deleted disabled-component file: {Path}", f.Path);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete component file: {Path}", f.Path);
                }
            }
            // The work above is synchronous; this await only satisfies the async signature.
            await Task.CompletedTask;
            return deleted;
        }
    }
}
