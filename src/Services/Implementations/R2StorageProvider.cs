/*
 * Builds the URLs for a split layout: manifests come from the API base and file blobs from a
 * separate CDN base. Blob URLs are sharded by the first two characters of the lowercased hash.
 * Both bases fall back to built-in defaults and are trimmed of trailing slashes before joining.
 * The availability check probes only the API host.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.Services.Implementations
{
    /// <summary>
    /// Storage provider for Cloudflare R2 with Worker CDN for hash-based downloads.
    /// 
    /// Architecture:
    /// - Manifest: served via the FastAPI API (content-versioned)
    /// - File downloads: served via Cloudflare Worker CDN (hash-immutable, no auth needed)
    ///   URL format: {cdnBaseUrl}/blobs/{hash[:2]}/{hash}
    /// </summary>
    public class R2StorageProvider : IStorageProvider
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<R2StorageProvider> _logger;
        private readonly string _apiBaseUrl;
        private readonly string _cdnBaseUrl;

        public StorageProviderCapabilities Capabilities { get; } = new()
        {
            SupportsRangeRequests = true,
            SupportsETag = true,
            RequiresSignedUrls = false,
            MaxConcurrentConnections = 8
        };

        public R2StorageProvider(
            HttpClient httpClient,
            ILogger<R2StorageProvider> logger,
            string? apiBaseUrl = null,
            string? cdnBaseUrl = null)
        {
            _httpClient = httpClient;
            _logger = logger;
            _apiBaseUrl = (apiBaseUrl ?? "https://api-launcher.example/api/v1").TrimEnd('/');
            // Trimming keeps a single slash before /blobs when a base is passed with a trailing
            // slash.
            _cdnBaseUrl = (cdnBaseUrl ?? "https://cdn.example").TrimEnd('/');
        }

        public string ProviderName => "CloudflareR2";

        public Task<Uri> GetDownloadUrlAsync(string fileHash, CancellationToken ct = default)
        {
            // Use Worker CDN directly (no FastAPI redirect needed)
            var hash = fileHash.ToLowerInvariant();
            // Example: hash "ABcd12…" is lowercased to "abcd12…", so the prefix is "ab" and the
            // URL becomes <cdn>/blobs/ab/abcd12…. Lowercasing first keeps the shard and the name
            // consistent for either case.
            var prefix = hash[..2];
            var cdnUrl = new Uri($"{_cdnBaseUrl}/blobs/{prefix}/{hash}");
            
            // Only the first eight hash characters are logged.
            _logger.LogDebug("CDN download URL for {Hash}: {Url}", hash[..8], cdnUrl);
            return Task.FromResult(cdnUrl);
        }

        public Task<Uri> GetManifestUrlAsync(string version = "latest", string? buildSlug = null, CancellationToken ct = default)
        {
            // Manifest still goes through FastAPI
            Uri url;
            // The same routing as the other provider: a slug wins over the version, and "latest"
            // selects the unversioned endpoint. This version does not log the URL.
            if (buildSlug != null)
                url = new Uri($"{_apiBaseUrl}/update/manifest/{buildSlug}/latest");
            else
                url = version == "latest"
                    ? new Uri($"{_apiBaseUrl}/update/manifest/latest")
                    : new Uri($"{_apiBaseUrl}/update/manifest/{version}");
            return Task.FromResult(url);
        }

        public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
        {
            try
            {
                // Availability reflects only the API host; the CDN base is not contacted. Any
                // exception or non-success status yields false.
                using var request = new HttpRequestMessage(HttpMethod.Head, $"{_apiBaseUrl}/update/manifest/latest");
                using var response = await _httpClient.SendAsync(request, ct);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "R2 storage provider health check failed");
                return false;
            }
        }
    }
}
