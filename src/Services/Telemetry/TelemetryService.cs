/*
 * Track builds each event from the current settings and session, and appends it to a shared queue
 * under a lock. FlushAsync takes the whole queue by swapping in an empty list, so tracking can go
 * on during the upload. It serializes the batch once and signs those exact bytes through
 * TelemetrySigner. StartSession should run before Track and EndSession, because it sets the
 * session id the events carry and the start time the session duration is measured from.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.Services.Telemetry;

/// <summary>
/// Queues usage events while the player's telemetry setting is on and posts them as one signed
/// JSON batch on FlushAsync. A failed post keeps the events for the next flush.
/// </summary>
public sealed class TelemetryService : ITelemetryService
{
    private readonly ISettingsService _settingsService;
    private readonly HttpClient _httpClient;
    private readonly ILogger<TelemetryService> _logger;
    private readonly string _ingestUrl;
    /// <summary>
    /// Guards every read and write of _queue, since Track and FlushAsync may run on different
    /// threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Not readonly because FlushAsync replaces the list rather than clearing it, which lets the
    /// post run outside the lock.
    /// </summary>
    private List<TelemetryEvent> _queue = new();
    private DateTimeOffset _sessionStart;

    /// <param name="ingestUrl">Test-only override; null uses <see cref="AppConfig.TelemetryIngestUrl"/>.</param>
    public TelemetryService(
        ISettingsService settingsService,
        HttpClient httpClient,
        ILogger<TelemetryService> logger,
        string? ingestUrl = null)
    {
        _settingsService = settingsService;
        _httpClient = httpClient;
        _logger = logger;
        _ingestUrl = ingestUrl ?? AppConfig.TelemetryIngestUrl;
    }

    /// <summary>
    /// Read from settings on each access, so a changed install id shows up in the next event.
    /// </summary>
    public string InstallId => _settingsService.Settings.InstallId;

    /// <summary>
    /// Empty until StartSession runs, so events tracked before that carry an empty session_id.
    /// </summary>
    public string SessionId { get; private set; } = string.Empty;

    public void Track(string @event, object? properties = null)
    {
        var settings = _settingsService.Settings;
        // Checked on every call: turning telemetry off stops new events, but events already queued
        // are still sent by the next flush.
        if (!settings.TelemetryEnabled) return;

        // The timestamp is taken when the event is tracked, not when it is flushed.
        var entry = new TelemetryEvent(@event, DateTimeOffset.UtcNow, InstallId, SessionId,
            settings.ActiveBuild, TelemetryContext.LauncherVersion, properties);
        lock (_gate) _queue.Add(entry);
    }

    public void StartSession()
    {
        // Set before tracking session_start, so that event already carries the new id.
        SessionId = Guid.NewGuid().ToString("D");
        TelemetryContext.SessionId = SessionId;
        _sessionStart = DateTimeOffset.UtcNow;
        Track("session_start");
    }

    public void EndSession()
    {
        // The cast truncates the duration, so a 90.9 s session reports 90.
        Track("session_end", new { duration_seconds = (long)(DateTimeOffset.UtcNow - _sessionStart).TotalSeconds });
    }

    /// <summary>Throws nothing but cancellation; on any failure the events stay queued.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        List<TelemetryEvent> pending;
        lock (_gate)
        {
            // An empty queue sends no request at all.
            if (_queue.Count == 0) return;
            pending = _queue;
            _queue = new List<TelemetryEvent>();
        }

        try
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(new TelemetryBatch(pending));
            using var request = new HttpRequestMessage(HttpMethod.Post, _ingestUrl) { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // The signature covers the same byte array that is sent as the content, so the backend
            // can recompute body_hash from the received body.
            foreach (var header in TelemetrySigner.BuildHeaders(AppConfig.TelemetryIngestKey, TelemetrySigner.UnixNow(), body))
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);

            using var response = await _httpClient.SendAsync(request, ct);
            // A non-success status throws into the catch, so those events are queued again.
            response.EnsureSuccessStatusCode();
            _logger.LogDebug("Telemetry: sent {Count} event(s)", pending.Count);
        }
        catch (Exception ex)
        {
            // Put back ahead of anything tracked meanwhile, so the order of events is kept.
            lock (_gate) _queue.InsertRange(0, pending);
            // Rethrows only when the caller's own token was cancelled; any other
            // OperationCanceledException is logged, and its events stay queued.
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            _logger.LogDebug(ex, "Telemetry: post failed, keeping {Count} event(s) for the next flush", pending.Count);
        }
    }

    private sealed record TelemetryBatch([property: JsonPropertyName("batch")] IReadOnlyList<TelemetryEvent> Batch);

    private sealed record TelemetryEvent(
        [property: JsonPropertyName("event")] string Event,
        [property: JsonPropertyName("time")] DateTimeOffset Time,
        [property: JsonPropertyName("install_id")] string InstallId,
        [property: JsonPropertyName("session_id")] string SessionId,
        [property: JsonPropertyName("build")] string Build,
        [property: JsonPropertyName("launcher_version")] string? LauncherVersion,
        [property: JsonPropertyName("properties")] object? Properties);
}
