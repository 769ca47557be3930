namespace RenbeNia.Services.Implementations;

using System.Threading;
using Microsoft.Extensions.Logging;
using RenbeNia.Models;
using RenbeNia.Services.Abstractions;

// Session-cached build download sizes. Concurrent PrefetchAsync callers share a single prefetch
// task, so opening the Builds view doesn't fire duplicate manifest fetches.
public class BuildSizeCatalog : IBuildSizeCatalog
{
    private readonly IManifestService _manifestService;
    private readonly ILogger<BuildSizeCatalog> _logger;
    // null = unknown (not yet fetched or fetch failed), so the UI can show a placeholder
    // instead of "0 B".
    private readonly Dictionary<string, long?> _sizes = new();
    private readonly object _gate = new();
    private Task? _prefetchTask;

    public BuildSizeCatalog(
        IManifestService manifestService,
        ILogger<BuildSizeCatalog> logger)
    {
        _manifestService = manifestService;
        _logger = logger;
    }

    public Task PrefetchAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // The first caller's token is captured for the shared task, so cancelling a later
            // caller's token has no effect. A finished or faulted task is also cached for the rest
            // of the session.
            _prefetchTask ??= RunPrefetchAsync(ct);
            return _prefetchTask;
        }
    }

    private async Task RunPrefetchAsync(CancellationToken ct)
    {
        // Each manifest fetch is independent — fan out in parallel and tolerate per-build
        // failures so one dead bucket can't block the others.
        var tasks = BuildsConfig.Builds.Select(async build =>
        {
            try
            {
                var manifest = await _manifestService.GetLatestManifestAsync(build.Slug, ct).ConfigureAwait(false);
                // Widening to long? keeps a real zero size apart from null, which means the fetch
                // failed.
                return (build.Slug, (long?)manifest.TotalDownloadSize);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed per build, so Task.WhenAll never faults
                // because of a single manifest.
                _logger.LogWarning(ex, "BuildSizeCatalog: failed to prefetch manifest for {Slug}", build.Slug);
                return (build.Slug, (long?)null);
            }
        });

        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        // Results are published under the same gate that readers use, so SizeFor and Snapshot
        // never see a half-written dictionary.
        lock (_gate)
        {
            foreach (var (slug, size) in results)
            {
                _sizes[slug] = size;
            }
        }
    }

    public long? SizeFor(string slug)
    {
        // An unknown slug and a failed fetch both yield null.
        lock (_gate) return _sizes.TryGetValue(slug, out var s) ? s : null;
    }

    public IReadOnlyDictionary<string, long?> Snapshot()
    {
        // This returns a copy, so callers can enumerate it without holding the gate.
        lock (_gate) return new Dictionary<string, long?>(_sizes);
    }
}
