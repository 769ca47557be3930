/*
 * Builds the URLs for a server that hosts both the manifest API and file downloads. Files are
 * addressed by lowercased hash directly under the download base; manifests are addressed by build
 * slug or version under the API base. Reachability is probed with a HEAD request to the
 * latest-manifest endpoint.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.Services.Implementations
{
    public class NginxStorageProvider : IStorageProvider
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<NginxStorageProvider> _logger;
        private readonly string _apiBaseUrl;
        private readonly string _downloadBaseUrl;

        public StorageProviderCapabilities Capabilities { get; } = new()
        {
            SupportsRangeRequests = true,
            SupportsETag = true,
            RequiresSignedUrls = false,
            MaxConcurrentConnections = 8
        };

        public NginxStorageProvider(
            HttpClient httpClient,
            ILogger<NginxStorageProvider> logger,
            string? apiBaseUrl = null,
            string? downloadBaseUrl = null)
        {
            _httpClient = httpClient;
            _logger = logger;
            // Trailing slashes are trimmed so joined URLs have single separators; a base of "x/"
            // becomes "x".
            _apiBaseUrl = (apiBaseUrl ?? "https://api-launcher.example/api/v1").TrimEnd('/');
            _downloadBaseUrl = (downloadBaseUrl ?? "https://api-launcher.example/files").TrimEnd('/');
        }

        public string ProviderName => "FastAPI";

        public Task<Uri> GetDownloadUrlAsync(string fileHash, CancellationToken ct = default)
        {
            // Lowercasing makes upper- and lowercase forms of one hash map to one URL.
            var url = new Uri($"{_downloadBaseUrl}/{fileHash.ToLowerInvariant()}");
            // Only the first eight hash characters are logged.
            _logger.LogDebug("Generated download URL for hash {Hash}: {Url}", fileHash[..8], url);
            return Task.FromResult(url);
        }

        public Task<Uri> GetManifestUrlAsync(string version = "latest", string? buildSlug = null, CancellationToken ct = default)
        {
            Uri url;
            // A slug takes priority and the version is ignored; slug "beta" gives
            // <api>/update/manifest/beta/latest.
            if (buildSlug != null)
                url = new Uri($"{_apiBaseUrl}/update/manifest/{buildSlug}/latest");
            else
                url = version == "latest"
                    ? new Uri($"{_apiBaseUrl}/update/manifest/latest")
                    : new Uri($"{_apiBaseUrl}/update/manifest/{version}");
            _logger.LogDebug("Generated manifest URL: {Url}", url);
            return Task.FromResult(url);
        }

        public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
        {
            try
            {
                // Any exception, including DNS failure, timeout or cancellation, is reported as
                // unavailable, as is any non-success status.
                using var request = new HttpRequestMessage(HttpMethod.Head, $"{_apiBaseUrl}/update/manifest/latest");
                using var response = await _httpClient.SendAsync(request, ct);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Storage provider health check failed");
                return false;
            }
        }
    }
}
