/*
 * Looks up build sizes by slug, after an optional prefetch, or as a read-only snapshot.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeNia.Services.Abstractions;

public interface IBuildSizeCatalog
{
    Task PrefetchAsync(CancellationToken ct = default);

    /// <summary>
    /// A null result means no size is available for the slug.
    /// </summary>
    long? SizeFor(string slug);

    IReadOnlyDictionary<string, long?> Snapshot();
}
