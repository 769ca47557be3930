/*
 * Checks an installed game folder against a manifest and prepares it for repair.
 * VerifyIntegrityAsync runs VerifyFileAsync on each manifest file that is not a mutable runtime
 * file, at most four at a time. It tallies the results under a lock and returns a report listing
 * missing or corrupted files. VerifyFileAsync tests existence, then size, then a SHA-256 hash from
 * ComputeHashAsync. CheckAndRepairAsync runs that verification first, then deletes obsolete files
 * and creates the manifest's directories, and hands back the files the caller must repair.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using RenbeNia.Helpers;
using RenbeNia.Models;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.Services.Implementations;

public class IntegrityService : IIntegrityService
{
    private readonly ILogger<IntegrityService> _logger;
    /// <summary>
    /// Caps how many files are read and hashed at once; each verification task waits on a semaphore
    /// of this size.
    /// </summary>
    private const int MaxParallelHashing = 4;

    public IntegrityService(ILogger<IntegrityService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Each checked file lands in exactly one of valid, corrupted or missing, so TotalFiles equals
    /// the sum of the three. A manifest path outside gamePath makes VerifyFileAsync throw, which
    /// fails the whole call through Task.WhenAll; cancellation does the same with
    /// OperationCanceledException.
    /// </summary>
    public async Task<IntegrityReport> VerifyIntegrityAsync(
        string gamePath,
        GameManifest manifest,
        IProgress<IntegrityProgress>? progress = null,
        CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var filesToRepair = new List<FileManifestEntry>();
        int processedCount = 0;
        int validCount = 0;
        int corruptedCount = 0;
        int missingCount = 0;
        var semaphore = new SemaphoreSlim(MaxParallelHashing);

        try
        {
            // Guards the counters, the shared repair list and progress reporting, because
            // verification tasks can finish concurrently.
            var lockObj = new object();
            // Mutable runtime files are left out entirely, so they are neither counted in the
            // report nor listed for repair.
            var filesToVerify = manifest.Files
                .Where(f => !ManagedFileFilter.IsMutableRuntimeFile(f.Path))
                .ToList();

            // When Task.WhenAll enumerates this sequence, one task starts per file, but the
            // semaphore lets only MaxParallelHashing verify at once; with 10 files, 4 run while 6
            // wait.
            var tasks = filesToVerify.Select(async file =>
            {
                // The wait sits before the try, so a wait cancelled by ct never releases a slot it
                // did not take.
                await semaphore.WaitAsync(ct);
                try
                {
                    var status = await VerifyFileAsync(gamePath, file, ct);

                    // Incrementing and reporting inside the same lock keeps ProcessedFiles rising
                    // by one in the order the reports are made.
                    lock (lockObj)
                    {
                        processedCount++;

                        switch (status)
                        {
                            case IntegrityStatus.Valid:
                                validCount++;
                                break;
                            case IntegrityStatus.Missing:
                                missingCount++;
                                // The repair list follows completion order, not manifest order.
                                filesToRepair.Add(file);
                                break;
                            // Size and hash mismatches and files that cannot be read all count
                            // as corrupted and are listed for repair.
                            case IntegrityStatus.SizeMismatch:
                            case IntegrityStatus.HashMismatch:
                            case IntegrityStatus.NeedsRepair:
                                corruptedCount++;
                                filesToRepair.Add(file);
                                break;
                        }

                        progress?.Report(new IntegrityProgress
                        {
                            CurrentFile = file.Path,
                            ProcessedFiles = processedCount,
                            TotalFiles = filesToVerify.Count,
                            Status = status
                        });
                    }
                }
                finally
                {
                    semaphore.Release();
                    await Task.Yield(); // Force breath to allow UI thread to update
                }
            });

            await Task.WhenAll(tasks);
            stopwatch.Stop();

            _logger.LogInformation(
                "Integrity verification complete: {Valid} valid, {Corrupted} corrupted, {Missing} missing",
                validCount, corruptedCount, missingCount);

            return new IntegrityReport
            {
                TotalFiles = filesToVerify.Count,
                ValidFiles = validCount,
                CorruptedFiles = corruptedCount,
                MissingFiles = missingCount,
                FilesToRepair = filesToRepair,
                VerificationDuration = stopwatch.Elapsed
            };
        }
        finally
        {
            semaphore.Dispose();
        }
    }

    /// <summary>
    /// Nothing is downloaded or rewritten here; the caller gets the files to repair. Verification
    /// runs before any deletion, so the report describes the folder as it was found.
    /// </summary>
    public async Task<IReadOnlyList<FileManifestEntry>> CheckAndRepairAsync(
        string gamePath,
        GameManifest manifest,
        IProgress<IntegrityProgress>? progress = null,
        CancellationToken ct = default)
    {
        var report = await VerifyIntegrityAsync(gamePath, manifest, progress, ct);

        // Delete obsolete files listed in the manifest
        if (manifest.FilesToDelete is not null)
        {
            foreach (var relativePath in manifest.FilesToDelete)
            {
                // Each path is checked before use; one escaping path throws and stops the
                // remaining deletions and all directory creation.
                if (!PathSafety.IsInside(gamePath, relativePath))
                {
                    throw new InvalidOperationException(
                        $"Manifest entry resolves outside game path (integrity-delete): '{relativePath}'");
                }
                var filePath = Path.Combine(gamePath, relativePath);
                if (File.Exists(filePath))
                {
                    try
                    {
                        File.Delete(filePath);
                        _logger.LogInformation("Deleted obsolete file: {Path}", relativePath);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be deleted is only logged, so one locked file does
                        // not stop the rest.
                        _logger.LogWarning(ex, "Failed to delete obsolete file: {Path}", relativePath);
                    }
                }
            }
        }

        if (manifest.Directories is not null)
        {
            foreach (var relativePath in manifest.Directories)
            {
                if (!PathSafety.IsInside(gamePath, relativePath))
                {
                    throw new InvalidOperationException(
                        $"Manifest entry resolves outside game path (integrity-mkdir): '{relativePath}'");
                }
                // CreateDirectory does nothing for an existing directory, so running this again on
                // the same folder does not fail.
                Directory.CreateDirectory(Path.Combine(gamePath, relativePath));
            }
        }

        return report.FilesToRepair;
    }

    private async Task<IntegrityStatus> VerifyFileAsync(
        string gamePath,
        FileManifestEntry file,
        CancellationToken ct)
    {
        if (!PathSafety.IsInside(gamePath, file.Path))
        {
            throw new InvalidOperationException(
                $"Manifest entry resolves outside game path (integrity-verify): '{file.Path}'");
        }
        var filePath = Path.Combine(gamePath, file.Path);

        if (!File.Exists(filePath))
        {
            return IntegrityStatus.Missing;
        }

        var fileInfo = new FileInfo(filePath);
        // Comparing lengths first skips reading and hashing a file whose size already differs.
        if (fileInfo.Length != file.Size)
        {
            return IntegrityStatus.SizeMismatch;
        }

        // Compute file hash
        try
        {
            var hash = await ComputeHashAsync(filePath, ct);
            // Case is ignored so an upper-case manifest hash still matches the lower-case hex from
            // ComputeHashAsync.
            if (!string.Equals(hash, file.Hash, StringComparison.OrdinalIgnoreCase))
            {
                return IntegrityStatus.HashMismatch;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to compute hash for: {Path}", file.Path);
            // A file that cannot be read is reported as needing repair instead of failing the
            // whole check; cancellation still ends the check.
            return IntegrityStatus.NeedsRepair;
        }

        return IntegrityStatus.Valid;
    }

    /// <summary>
    /// Returns the SHA-256 of the whole file as 64 lower-case hex characters. The stream is opened
    /// for asynchronous reads with an 81920-byte buffer, and FileShare.Read lets other readers open
    /// the file meanwhile.
    /// </summary>
    public async Task<string> ComputeHashAsync(string filePath, CancellationToken ct = default)
    {
        await using var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);

        var hashBytes = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
