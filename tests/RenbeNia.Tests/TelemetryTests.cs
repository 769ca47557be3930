/*
 * Drives TelemetryService, the request signer and the log formatters against a loopback server
 * that can be told to fail a set number of posts. Telemetry builds a service over shared settings
 * with a fixed InstallId, so batches can be checked for it. Events queue through StartSession and
 * Track and are posted only by FlushAsync. The signing tests check the hash, timestamp and HMAC
 * headers. The formatter test turns Serilog events into JSON lines and a batch.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RenbeNia.Services.Telemetry;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace RenbeNia.Tests;

public class TelemetryTests : IDisposable
{
    private readonly LoopbackHttpServer _server;
    private readonly DictionarySettingsService _settings = new();
    /// <summary>
    /// Sets how many upcoming posts get a 500. The handler decrements it per request and fails
    /// while the result is still zero or more, so 1 fails the first post and passes the second, and
    /// the default 0 passes all.
    /// </summary>
    private int _failuresLeft;

    public TelemetryTests()
    {
        _server = new LoopbackHttpServer(context =>
            LoopbackHttpServer.RespondAsync(context, Interlocked.Decrement(ref _failuresLeft) >= 0 ? 500 : 200));
        _settings.Settings.InstallId = "11111111-2222-3333-4444-555555555555";
    }

    private TelemetryService Telemetry() =>
        new(_settings, new HttpClient(), NullLogger<TelemetryService>.Instance, _server.Url + "/ingest");

    [Fact]
    public async Task Tracked_events_are_sent_as_one_signed_batch()
    {
        var telemetry = Telemetry();
        // StartSession queues a session_start event ahead of the tracked one, which is why the
        // batch holds two.
        telemetry.StartSession();
        telemetry.Track("news_opened", new { id = 7 });

        await telemetry.FlushAsync();

        var request = Assert.Single(_server.Requests);
        Assert.Equal("POST", request.Method);
        // The body hash header has to be the lowercase hex SHA-256 of the exact bytes posted.
        Assert.Equal(TestSigner.Sha256Bytes(request.Body), request.Headers[TelemetrySigner.BodyHashHeader]);
        Assert.NotNull(request.Headers[TelemetrySigner.SignatureHeader]);
        var batch = JsonDocument.Parse(request.Body).RootElement.GetProperty("batch");
        Assert.Equal(2, batch.GetArrayLength());
        Assert.Equal("session_start", batch[0].GetProperty("event").GetString());
        Assert.Equal(7, batch[1].GetProperty("properties").GetProperty("id").GetInt32());
        Assert.Equal(telemetry.SessionId, batch[1].GetProperty("session_id").GetString());
        Assert.Equal(_settings.Settings.InstallId, batch[1].GetProperty("install_id").GetString());

        // The first flush emptied the queue, so a second flush sends nothing.
        await telemetry.FlushAsync();
        Assert.Single(_server.Requests);
    }

    [Fact]
    public async Task Nothing_is_sent_with_telemetry_off()
    {
        // With TelemetryEnabled false, no event is posted, session events included.
        _settings.Settings.TelemetryEnabled = false;
        var telemetry = Telemetry();
        telemetry.StartSession();
        telemetry.Track("app_started");
        telemetry.EndSession();

        await telemetry.FlushAsync();

        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task Events_of_a_failed_post_are_sent_by_the_next_flush()
    {
        _failuresLeft = 1;
        var telemetry = Telemetry();
        telemetry.Track("download_started");

        // This post gets a 500, and the event is expected to stay queued and go out again with the
        // next flush.
        await telemetry.FlushAsync();
        telemetry.Track("download_completed");
        await telemetry.FlushAsync();

        var retried = _server.Requests.Last();
        var events = JsonDocument.Parse(retried.Body).RootElement.GetProperty("batch").EnumerateArray()
            .Select(e => e.GetProperty("event").GetString());
        Assert.Equal(new[] { "download_started", "download_completed" }, events);
        // There are two requests in all: the failed one, and the retry carrying both events in the
        // order they were tracked.
        Assert.Equal(2, _server.Requests.Count);
    }

    [Fact]
    public async Task Unreachable_endpoint_throws_nothing_but_cancellation()
    {
        // FreeTcpPort returns a port nothing listens on, so the post cannot connect.
        var telemetry = new TelemetryService(_settings, new HttpClient(), NullLogger<TelemetryService>.Instance,
            $"http://127.0.0.1:{LoopbackHttpServer.FreeTcpPort()}/ingest");
        telemetry.Track("app_started");

        // A connection failure is swallowed, but an already cancelled token must still surface as
        // OperationCanceledException. ThrowsAnyAsync also accepts derived types such as
        // TaskCanceledException.
        await telemetry.FlushAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => telemetry.FlushAsync(new CancellationToken(true)));
    }

    [Fact]
    public async Task Log_upload_posts_the_body_with_its_hash_and_signature()
    {
        var body = "{\"batch\":[]}"u8.ToArray();
        using var client = new SigningHttpClient(new HttpClient());

        // The body goes in as a stream and has to arrive byte for byte, with the hash, timestamp
        // and signature headers added.
        using var response = await client.PostAsync(_server.Url + "/logs", new MemoryStream(body), default);

        var request = Assert.Single(_server.Requests);
        Assert.Equal(body, request.Body);
        Assert.Equal(TestSigner.Sha256Bytes(body), request.Headers[TelemetrySigner.BodyHashHeader]);
        Assert.NotNull(request.Headers[TelemetrySigner.TimestampHeader]);
        Assert.NotNull(request.Headers[TelemetrySigner.SignatureHeader]);
    }

    [Fact]
    public void Signature_is_an_hmac_over_timestamp_and_body_hash_with_bearer_only_for_a_key()
    {
        var body = "{\"batch\":[]}"u8.ToArray();

        // A fixed timestamp makes the headers deterministic. An empty key yields no Authorization
        // header but still a signature header.
        var anonymous = TelemetrySigner.BuildHeaders("", 1700000000, body);
        var keyed = TelemetrySigner.BuildHeaders("secret", 1700000000, body);

        Assert.False(anonymous.ContainsKey("Authorization"));
        Assert.Equal("Bearer secret", keyed["Authorization"]);
        Assert.Equal("1700000000", keyed[TelemetrySigner.TimestampHeader]);
        // As a worked check, the expected signature is the lowercase hex HMAC-SHA256, keyed with
        // "secret", over "1700000000." followed by the body's hex SHA-256.
        var expected = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            "secret"u8.ToArray(), System.Text.Encoding.UTF8.GetBytes("1700000000." + TestSigner.Sha256Bytes(body)))).ToLowerInvariant();
        Assert.Equal(expected, keyed[TelemetrySigner.SignatureHeader]);
        Assert.NotEqual(anonymous[TelemetrySigner.SignatureHeader], keyed[TelemetrySigner.SignatureHeader]);
    }

    [Fact]
    public void Log_events_are_formatted_and_batched_as_json()
    {
        // TelemetryContext is static, so these values stay set for later tests; they are stamped
        // into every formatted line.
        TelemetryContext.InstallId = "install-1";
        TelemetryContext.Build = "standard";
        var formatter = new TelemetryLogTextFormatter();
        var lines = new[] { "first", "second" }.Select(text =>
        {
            // Each event has a Name placeholder, plus SourceContext and InsertId properties that
            // come out as source_context and insert_id.
            var logEvent = new LogEvent(DateTimeOffset.UtcNow, LogEventLevel.Warning, null,
                new MessageTemplateParser().Parse("Download {Name} failed"),
                new[]
                {
                    new LogEventProperty("Name", new ScalarValue(text)),
                    new LogEventProperty("SourceContext", new ScalarValue("RenbeNia.Tests")),
                    new LogEventProperty("InsertId", new ScalarValue("id-" + text)),
                });
            using var writer = new StringWriter();
            formatter.Format(logEvent, writer);
            return writer.ToString();
        }).ToList();

        using var output = new StringWriter();
        // The batch formatter wraps the per-event lines in one object under "batch".
        new TelemetryLogBatchFormatter().Format(lines, output);

        var batch = JsonDocument.Parse(output.ToString()).RootElement.GetProperty("batch");
        Assert.Equal(2, batch.GetArrayLength());
        var first = batch[0];
        Assert.Equal("Warning", first.GetProperty("level").GetString());
        // Serilog renders a string property inside the message with quotes, hence Download "first"
        // failed.
        Assert.Equal("Download \"first\" failed", first.GetProperty("message").GetString());
        Assert.Equal("RenbeNia.Tests", first.GetProperty("source_context").GetString());
        Assert.Equal("id-first", first.GetProperty("insert_id").GetString());
        // The event carries no exception, so the field is left out entirely.
        Assert.False(first.TryGetProperty("exception", out _));
        Assert.Equal("install-1", first.GetProperty("install_id").GetString());
        Assert.Equal("standard", first.GetProperty("build").GetString());
    }

    public void Dispose() => _server.Dispose();
}
