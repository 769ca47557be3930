/*
 * Checks a game folder against a manifest in three ways: a full verification report, a
 * check-and-repair pass that returns manifest entries, and a hash of one file. Each can be
 * cancelled, and the first two take an optional progress reporter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenbeNia.Models;

namespace RenbeNia.Services.Abstractions;

public interface IIntegrityService
{
    Task<IntegrityReport> VerifyIntegrityAsync(
        string gamePath,
        GameManifest manifest,
        IProgress<IntegrityProgress>? progress = null,
        CancellationToken ct = default);

    Task<IReadOnlyList<FileManifestEntry>> CheckAndRepairAsync(
        string gamePath,
        GameManifest manifest,
        IProgress<IntegrityProgress>? progress = null,
        CancellationToken ct = default);

    Task<string> ComputeHashAsync(string filePath, CancellationToken ct = default);
}
