using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenbeNia.Models;

namespace RenbeNia.Services.Abstractions;

/// <summary>
/// Loads remote and local manifests, per build slug when given. It derives the download queue from
/// the manifest and the files on disk.
/// </summary>
public interface IManifestService
{
    Task<GameManifest> GetLatestManifestAsync(string? buildSlug = null, CancellationToken ct = default);
    Task<GameManifest> GetManifestAsync(string version, CancellationToken ct = default);
    Task<GameManifest?> GetLocalManifestAsync(string? buildSlug = null, CancellationToken ct = default);
    Task SaveLocalManifestAsync(GameManifest manifest, string? buildSlug = null, CancellationToken ct = default);

    /// <summary>
    /// Returns the manifest entries under gamePath that still need downloading.
    /// </summary>
    Task<IReadOnlyList<FileManifestEntry>> GetDownloadQueueAsync(
        GameManifest manifest,
        string gamePath,
        CancellationToken ct = default);

    /// <summary>
    /// Deletes files listed in the old manifest but absent from the new one, and returns the
    /// removed paths.
    /// </summary>
    Task<IReadOnlyList<string>> CleanupOrphanFilesAsync(
        GameManifest oldManifest,
        GameManifest newManifest,
        string gamePath,
        CancellationToken ct = default);

    /// <summary>
    /// Returns paths under <paramref name="gamePath"/> that exist on disk
    /// and were tracked by the OLD manifest but are NOT present in the NEW
    /// manifest. Callers use this to ask the user before treating them as
    /// orphans (e.g. preserves any personal mods the user dropped inside
    /// the game folder during a normal update).
    ///
    /// Returns an empty list when there are no orphans.
    /// </summary>
    Task<IReadOnlyList<string>> FindOrphanFilesAsync(
        GameManifest manifest,
        string gamePath,
        CancellationToken ct = default);

    /// <summary>
    /// Hard-deletes the supplied paths from disk. Silent no-op for missing
    /// or undeletable files. Used by deep cache clean and by the user's
    /// "yes, wipe these" answer from the orphan prompt.
    ///
    /// Returns the paths that were successfully removed.
    /// </summary>
    Task<IReadOnlyList<string>> DeleteFilesIfPresentAsync(
        IReadOnlyList<FileManifestEntry> files,
        string gamePath,
        CancellationToken ct = default);
}
