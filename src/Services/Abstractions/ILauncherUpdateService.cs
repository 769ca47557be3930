/*
 * Checks for a launcher update and applies it with optional progress and cancellation, and exposes
 * the current version string and an IsInstalled flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeNia.Services.Abstractions;

public interface ILauncherUpdateService
{
    Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default);
    Task ApplyUpdateAsync(IProgress<LauncherUpdateProgress>? progress = null, CancellationToken ct = default);
    string CurrentVersion { get; }
    bool IsInstalled { get; }
}
