/*
 * Checks for and installs launcher updates from one release server, taking one of two paths
 * depending on IsInstalled. An installed app uses Velopack's UpdateManager: CheckForUpdateAsync
 * stores an UpdateInfo, and ApplyUpdateAsync uses it to download the package. It then finds the
 * package on disk, checks its detached signature through IReleaseSignatureService, and applies it
 * with a restart. A portable copy reads the server's RELEASES listing to compare versions. Its
 * apply step downloads a setup executable, verifies its signature, launches it and shuts the WPF
 * application down. Telemetry is recorded only on the installed apply path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;
using RenbeNia.Helpers;
using RenbeNia.Services.Abstractions;
using RenbeNia.Services.Security;
using RenbeNia.Services.Telemetry;

namespace RenbeNia.Services.Implementations;

/// <summary>
/// Velopack-based update service implementation
/// </summary>
public class VelopackUpdateService : ILauncherUpdateService
{
    private readonly ILogger<VelopackUpdateService> _logger;
    private readonly IReleaseSignatureService _releaseSignatures;
    private readonly ITelemetryService _telemetry;
    private readonly UpdateManager _updateManager;
    /// <summary>
    /// Set only by the installed branch of CheckForUpdateAsync and required by the installed branch
    /// of ApplyUpdateAsync; the portable branches never read or write it.
    /// </summary>
    private UpdateInfo? _updateInfo;

    /// <summary>
    /// Gets the current application version.
    /// Strategy: Velopack manager first, then entry assembly version,
    /// then fall back to "dev" for local development runs.
    /// </summary>
    public string CurrentVersion
    {
        get
        {
            if (_updateManager.CurrentVersion is not null)
                return _updateManager.CurrentVersion.ToString();

            var entryAsm = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);
            return entryAsm ?? "dev";
        }
    }

    /// <summary>
    /// Indicates whether the application is installed via Velopack installer.
    /// </summary>
    public bool IsInstalled => _updateManager.IsInstalled;


    /// <summary>
    /// The RELEASES listing, both installer names and every .sig sidecar are resolved relative to
    /// this base.
    /// </summary>
    private static readonly string UpdateUrl = "https://releases.game-server.example";

    /// <summary>
    /// Initializes a new instance of the <see cref="VelopackUpdateService"/> class
    /// </summary>
    public VelopackUpdateService(
        ILogger<VelopackUpdateService> logger,
        IReleaseSignatureService releaseSignatures,
        ITelemetryService telemetry)
    {
        _logger = logger;
        _releaseSignatures = releaseSignatures;
        _telemetry = telemetry;

        // Create UpdateManager - it will read Update.exe (installed by Velopack)
        var source = new SimpleWebSource(UpdateUrl);
        // One manager per service instance; IsInstalled, CurrentVersion, the check and the apply
        // all go through it.
        _updateManager = new UpdateManager(source);
    }

    /// <summary>
    /// Checks for available updates
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            _logger.LogInformation("Checking for updates from {Url} (IsInstalled: {IsInstalled})", UpdateUrl, IsInstalled);
            
            // Only the installed branch reaches the UpdateInfo handling below; the portable branch
            // always returns from inside the else.
            if (IsInstalled)
            {
                // Standard Velopack check for installed apps
                _updateInfo = await _updateManager.CheckForUpdatesAsync();
            }
            else
            {
                // FORCE CHECK for portable apps using RELEASES file directly
                // This bypasses Velopack's restriction on portable installs
                try
                {
                    // A short-lived client with a 10-second limit; hitting the limit surfaces as
                    // TaskCanceledException, which is caught below.
                    using var client = new HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(10);
                    var releasesContent = await client.GetStringAsync($"{UpdateUrl}/RELEASES");
                    
                    // Parse RELEASES file (format: SHA1 filename size)
                    // Example: 0d951b7dfa14c9b3035f077b505424e4d535b4a9 RenbeNia-2.1.11-beta-full.nupkg 8418043
                    var lines = releasesContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    
                    // Tracks the highest version seen and a size. The size is updated only when
                    // the winning line has a parsable third field, so otherwise it keeps the
                    // previous winner's size or 0.
                    System.Version? maxVersion = null;
                    long updateSize = 0;
                    
                    foreach (var line in lines)
                    {
                        var parts = line.Split(' ');
                        // Lines with fewer than two space-separated fields are skipped.
                        if (parts.Length >= 2)
                        {
                            // Extract version from filename: RenbeNia-2.1.11-beta-full.nupkg or BrataVia-2.1.11-full.nupkg
                            var filename = parts[1];
                            // Only a plain three-part number between dashes counts, e.g.
                            // "RenbeNia-2.1.11-beta-full.nupkg" gives 2.1.11; the "-beta" label is
                            // ignored, so a prerelease and a release of the same number compare
                            // equal.
                            var versionMatch = Regex.Match(filename, @"-(\d+\.\d+\.\d+)-");

                            // File names without a dash-enclosed x.y.z, or whose numbers are too
                            // large for Version, are skipped.
                            if (versionMatch.Success && System.Version.TryParse(versionMatch.Groups[1].Value, out var version))
                            {
                                // The comparison is strict, so on a tie the first line keeps its
                                // size, e.g. a -beta package and a plain one both at 2.1.11 keep
                                // whichever is listed first.
                                if (maxVersion == null || version > maxVersion)
                                {
                                    maxVersion = version;
                                    if (parts.Length >= 3 && long.TryParse(parts[2], out var size))
                                    {
                                        updateSize = size;
                                    }
                                }
                            }
                        }
                    }

                    // An empty listing, or one with no matching names, leaves maxVersion null and
                    // ends in the no-update result below.
                    if (maxVersion != null)
                    {
                        // Remove 'v' prefix from current version if present
                        var currentVer = CurrentVersion;
                        if (currentVer.StartsWith("v"))
                            currentVer = currentVer.Substring(1);

                        // An unparsable current version, e.g. "dev" in a local run, means no
                        // update is reported, whatever the server lists.
                        if (System.Version.TryParse(currentVer, out var current))
                        {
                            // Example: the listing's highest is 2.1.12 and the current version is
                            // 2.1.11, so an update is reported with the size from the 2.1.12 line;
                            // an equal or higher current version falls through to no update.
                            if (maxVersion > current)
                            {
                                _logger.LogInformation("New portable version found: {Version} ({Size} bytes)", maxVersion, updateSize);
                                return new UpdateCheckResult
                                {
                                    UpdateAvailable = true,
                                    NewVersion = maxVersion.ToString(),
                                    UpdateSize = updateSize,
                                    ReleaseNotes = "Portable update available"
                                };
                            }
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // HttpClient reports its own timeout as TaskCanceledException.
                    _logger.LogWarning("Update check timed out - server not responding");
                }
                catch (HttpRequestException ex) when (ex.InnerException is HttpIOException)
                {
                    // Mid-stream connection loss (server reset TCP stream during download).
                    _logger.LogWarning("Update server connection interrupted: {Message}", ex.InnerException.Message);
                }
                catch (HttpRequestException ex)
                {
                    // The filtered clause above handles interrupted streams; every other request
                    // failure lands here.
                    _logger.LogWarning("Cannot reach update server: {Message}", ex.Message);
                }
                catch (Exception ex)
                {
                    // Parsing and any other errors end here. Together these handlers mean the
                    // portable check never throws to its caller and instead returns no update.
                    _logger.LogError(ex, "Failed to perform manual update check");
                }

                // Fallback: no update found via manual check
                return new UpdateCheckResult { UpdateAvailable = false };
            }

            // A null UpdateInfo from Velopack means the server has nothing newer.
            if (_updateInfo == null)
            {
                _logger.LogInformation("No updates available");
                return new UpdateCheckResult { UpdateAvailable = false };
            }

            _logger.LogInformation("Update available: {Version}", _updateInfo.TargetFullRelease.Version);

            // Version and size describe the full release package.
            return new UpdateCheckResult
            {
                UpdateAvailable = true,
                NewVersion = _updateInfo.TargetFullRelease.Version.ToString(),
                UpdateSize = _updateInfo.TargetFullRelease.Size,
                ReleaseNotes = null // Velopack nupkg metadata doesn't have easy notes access here without more work
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check for updates");
            // Failures on the installed path also return no update rather than throwing; if the
            // Velopack call threw, _updateInfo keeps whatever it held before.
            return new UpdateCheckResult { UpdateAvailable = false };
        }
    }

    /// <summary>
    /// Applies update if available
    /// </summary>
    public async Task ApplyUpdateAsync(IProgress<LauncherUpdateProgress>? progress = null, CancellationToken ct = default)
    {
        // A portable copy skips UpdateManager entirely and needs no earlier check; the installer
        // is downloaded fresh on every call.
        if (!IsInstalled)
        {
            try
            {
                progress?.Report(new LauncherUpdateProgress { ProgressPercent = 0, Status = "Завантаження інсталятора..." });
                var setupUrl = $"{UpdateUrl}/RenbeNia-Setup-Custom.exe";
                var tempDir = Path.GetTempPath();
                // The tick stamp gives each attempt its own file name in the temp folder.
                var tempPath = Path.Combine(tempDir, $"BrataViaSetup_{DateTime.Now.Ticks}.exe");

                using var client = new HttpClient();
                // The five-minute limit covers the whole installer download, which is held in
                // memory.
                client.Timeout = TimeSpan.FromMinutes(5);
                
                // Check if file exists first
                var headRequest = new HttpRequestMessage(HttpMethod.Head, setupUrl);
                // The HEAD probe picks the installer name: any non-success status switches to the
                // generic Setup.exe, while a network error throws and ends in the outer catch.
                var headResponse = await client.SendAsync(headRequest, ct);
                
                if (!headResponse.IsSuccessStatusCode)
                {
                    // Fall back to the standard Velopack setup name
                    setupUrl = $"{UpdateUrl}/Setup.exe";
                }

                _logger.LogInformation("Downloading installer from {Url} to {TempPath}", setupUrl, tempPath);
                
                progress?.Report(new LauncherUpdateProgress { ProgressPercent = 10, Status = "Завантаження..." });
                
                // Download in memory first to check size
                var fileBytes = await client.GetByteArrayAsync(setupUrl, ct);
                _logger.LogInformation("Downloaded {Size} bytes", fileBytes.Length);
                
                // Anything under 100,000 bytes is taken to be an error response rather than an
                // installer, e.g. a 4 KB page stops here before anything is written to disk.
                if (fileBytes.Length < 100000)
                {
                    throw new Exception($"Downloaded file too small ({fileBytes.Length} bytes), possible server error.");
                }
                
                progress?.Report(new LauncherUpdateProgress { ProgressPercent = 80, Status = "Збереження..." });
                await File.WriteAllBytesAsync(tempPath, fileBytes);
                
                var fileInfo = new FileInfo(tempPath);
                // Reads the file's length back to confirm that every downloaded byte reached disk.
                if (!fileInfo.Exists || fileInfo.Length != fileBytes.Length)
                {
                    throw new Exception("Failed to write installer to disk.");
                }
                
                _logger.LogInformation("Installer saved successfully: {Size} bytes", fileInfo.Length);
                
                progress?.Report(new LauncherUpdateProgress { ProgressPercent = 90, Status = "Перевірка підпису..." });

                // Verify the installer's signature sidecar before executing it.
                // Fetch failure or a false result aborts — never launch on doubt — and the
                // already-written temp file is removed.
                var sigUrl = $"{setupUrl}.sig";
                // The sidecar URL is the installer URL actually used plus ".sig", so the Setup.exe
                // fallback is paired with Setup.exe.sig.
                string sig;
                try
                {
                    sig = await client.GetStringAsync(sigUrl, ct);
                }
                catch (Exception sigEx)
                {
                    _logger.LogError(sigEx, "Failed to fetch release sidecar from {Url}", sigUrl);
                    // Failures during cleanup are ignored, so the sidecar error is the one
                    // reported.
                    try { File.Delete(tempPath); } catch { }
                    throw new Exception("Не вдалося отримати підпис інсталятора. Оновлення скасовано.", sigEx);
                }

                // Checks the same temp path that is launched below.
                if (!await _releaseSignatures.VerifyReleaseFileAsync(tempPath, sig))
                {
                    try { File.Delete(tempPath); } catch { }
                    throw new InvalidOperationException("Підпис інсталятора недійсний або відсутній. Запуск зупинено.");
                }
                
                progress?.Report(new LauncherUpdateProgress { ProgressPercent = 100, Status = "Запуск інсталятора..." });
                
                var startInfo = new ProcessStartInfo
                {
                    FileName = tempPath,
                    Arguments = "/SILENT /CLOSEAPPLICATIONS",
                    UseShellExecute = true
                };

                var installerProcess = Process.Start(startInfo);
                
                // Process.Start can return null when no new process is started; that is treated as
                // a failure.
                if (installerProcess == null)
                {
                    throw new Exception("Failed to start installer process.");
                }
                
                _logger.LogInformation("Installer process started with PID {Pid}", installerProcess.Id);
                
                // Wait a bit to verify the installer is actually running
                await Task.Delay(3000);
                
                // After a fixed three-second wait: an installer that already exited with 0 counts
                // as done, a non-zero exit aborts, and one still running lets the launcher shut
                // down.
                if (installerProcess.HasExited)
                {
                    if (installerProcess.ExitCode == 0)
                    {
                        _logger.LogInformation("Installer completed successfully with exit code 0");
                    }
                    else
                    {
                        _logger.LogWarning("Installer exited with error code {ExitCode}", installerProcess.ExitCode);
                        throw new Exception($"Installer failed with exit code {installerProcess.ExitCode}");
                    }
                }
                
                // Installer is running - close launcher to avoid conflicts
                _logger.LogInformation("Shutting down launcher to allow installer to complete...");
                // Asks the WPF application to exit so the installer can proceed; the method itself
                // then returns normally.
                System.Windows.Application.Current.Shutdown();
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download installer");
                // Every failure on the portable path, signature failures included, is rewrapped as
                // one generic exception with the original as InnerException; telemetry is not
                // recorded here.
                throw new Exception("Failed to download installer. Please download manually from site.", ex);
            }
        }

        // The installed path depends on the UpdateInfo left by an earlier CheckForUpdateAsync that
        // found an update.
        if (_updateInfo == null)
        {
            throw new InvalidOperationException("No update info available. Call CheckForUpdateAsync first.");
        }

        try
        {
            progress?.Report(new LauncherUpdateProgress { ProgressPercent = 0, Status = "Завантаження оновлення..." });
            
            _logger.LogInformation("Downloading update {Version}", _updateInfo.TargetFullRelease.Version);
            
            // Download
            await _updateManager.DownloadUpdatesAsync(_updateInfo, percent =>
            {
                // Velopack's percentage is forwarded as it arrives, so progress reaches 100 only
                // after signature verification below.
                progress?.Report(new LauncherUpdateProgress 
                { 
                    ProgressPercent = percent, 
                    Status = $"Завантаження: {percent}%" 
                });
            });

            // Verify the downloaded .nupkg's signature before it is applied.
            // Fetch failure or a false result aborts the update — never apply on doubt.
            var nupkgPath = LocateDownloadedNupkg(_updateInfo);
            // With no local file there is nothing to verify, so the update is refused rather than
            // applied unchecked.
            if (nupkgPath is null)
            {
                throw new InvalidOperationException(
                    "Velopack download succeeded but the downloaded nupkg could not be located for signature verification.");
            }

            // The sidecar name comes from the package file found on disk, e.g.
            // packages\App-2.1.12-full.nupkg gives App-2.1.12-full.nupkg.sig under the update base
            // URL.
            var nupkgSigUrl = $"{UpdateUrl}/{Path.GetFileName(nupkgPath)}.sig";
            string nupkgSig;
            // A separate client with a 20-second limit; a failed fetch becomes an
            // InvalidOperationException, which the outer catch reports to telemetry and rethrows.
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            {
                try
                {
                    nupkgSig = await client.GetStringAsync(nupkgSigUrl);
                }
                catch (Exception sigEx)
                {
                    _logger.LogError(sigEx, "Failed to fetch nupkg sidecar from {Url}", nupkgSigUrl);
                    throw new InvalidOperationException(
                        "Не вдалося отримати підпис оновлення. Застосування скасовано.", sigEx);
                }
            }

            // ApplyUpdatesAndRestart is reached only when verification returns true; otherwise the
            // downloaded package is left where it is and the running app stays unchanged.
            if (!await _releaseSignatures.VerifyReleaseFileAsync(nupkgPath, nupkgSig))
            {
                throw new InvalidOperationException(
                    "Підпис пакета оновлення недійсний. Застосування скасовано.");
            }

            progress?.Report(new LauncherUpdateProgress { ProgressPercent = 100, Status = "Застосування оновлення..." });

            _logger.LogInformation("Applying update and restarting");

            // Success is recorded before the apply call, because no code after that call is
            // expected to run.
            _telemetry.Track("update_succeeded", new
            {
                from_version = CurrentVersion,
                to_version = _updateInfo.TargetFullRelease.Version.ToString()
            });

            // Apply and restart - this will kill the current process
            _updateManager.ApplyUpdatesAndRestart(_updateInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply update");
            // Only the exception's type name goes to telemetry; the exception itself is rethrown
            // unchanged.
            _telemetry.Track("update_failed", new { error_class = ex.GetType().Name });
            throw;
        }
    }

    /// <summary>
    /// Locates the .nupkg Velopack just downloaded so its signature can be verified.
    /// Looks in the "packages" directory next to the running version folder.
    /// Returns null if it cannot be found.
    /// </summary>
    private string? LocateDownloadedNupkg(UpdateInfo info)
    {
        try
        {
            // Example: base directory C:\App\current\ trims to C:\App\current, the parent is
            // C:\App, and the candidate is C:\App\packages\<FileName>. Without the trim,
            // GetDirectoryName would return C:\App\current.
            var fileName = info.TargetFullRelease.FileName;
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var parentDir = Path.GetDirectoryName(appDir);
            // A base directory at the root has no parent, so there is nowhere to look.
            if (parentDir is null) return null;

            var packagesDir = Path.Combine(parentDir, "packages");
            var candidate = Path.Combine(packagesDir, fileName);
            if (File.Exists(candidate)) return candidate;

            // Fallback: search the packages folder for a matching nupkg
            if (Directory.Exists(packagesDir))
            {
                // The fallback compares file names ignoring case and returns the first match, or
                // null when none matches.
                return Directory.EnumerateFiles(packagesDir, "*.nupkg")
                    .FirstOrDefault(p => Path.GetFileName(p).Equals(fileName, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }
        catch (Exception ex)
        {
            // Path or I/O errors are logged and turned into null, which the caller treats as a
            // refused update.
            _logger.LogWarning(ex, "Could not locate downloaded nupkg for signature verification");
            return null;
        }
    }
}
