using Microsoft.Extensions.Configuration;
using Serilog.Sinks.Http;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace RenbeNia.Services.Telemetry;

/// <summary>
/// Підписує telemetry-запити через TelemetrySigner.
/// Тіло запиту вже зібрано; тут ми тільки додаємо підпис у headers.
/// </summary>
public sealed class SigningHttpClient : IHttpClient
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Used when the sink builds the client itself; the client owns the HttpClient and disposes it.
    /// </summary>
    public SigningHttpClient() : this(new HttpClient()) { }
    public SigningHttpClient(HttpClient httpClient) => _httpClient = httpClient;

    /// <summary>
    /// Configuration is ignored; signing needs nothing from it.
    /// </summary>
    public void Configure(IConfiguration configuration) { }

    public async Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream, CancellationToken cancellationToken)
    {
        // Serilog Http-sink передає готове тіло одним потоком — читаємо до кінця,
        // щоб порахувати body_hash і додати підпис у headers.
        byte[] bodyBytes;
        using (var ms = new MemoryStream())
        {
            // The body must be fully buffered because its bytes are both hashed and sent, and the
            // source stream is read once.
            await contentStream.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
            bodyBytes = ms.ToArray();
        }

        using var content = new ByteArrayContent(bodyBytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = content };
        // The timestamp is taken per request, so a retried batch gets a fresh signature over the
        // same body.
        foreach (var kv in TelemetrySigner.BuildHeaders("", TelemetrySigner.UnixNow(), bodyBytes))
            request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);

        return await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => _httpClient.Dispose();
}
