/*
 * A storage backend that turns a file hash, or a manifest version and build slug, into a download
 * URI, and reports its availability, capabilities and name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeNia.Services.Abstractions;

public interface IStorageProvider
{
    /// <summary>
    /// The nullable return means a call can yield no URI at all.
    /// </summary>
    Task<Uri?> GetDownloadUrlAsync(string fileHash, CancellationToken ct = default);
    Task<Uri?> GetManifestUrlAsync(string version = "latest", string? buildSlug = null, CancellationToken ct = default);
    Task<bool> IsAvailableAsync(CancellationToken ct = default);
    StorageProviderCapabilities Capabilities { get; }
    string ProviderName { get; }
}
