namespace RenbeNia.Services.Logging;

using Serilog;
using Serilog.Core;
using Serilog.Enrichers.Sensitive;
using Serilog.Events;
using Serilog.Sinks.Async;
using Serilog.Sinks.Http;
using Serilog.Sinks.Http.BatchFormatters;
using Serilog.Sinks.Http.TextFormatters;
using System.Text;
using System.Text.RegularExpressions;
using RenbeNia.Helpers;
using RenbeNia.Services.Telemetry;

// Wires Serilog → local rolling file + the privacy-scrubbed telemetry sink + an in-memory
// ring buffer (for crash breadcrumbs), and exposes the level switch. Call Init() once at
// startup, BEFORE any code that might log.
public static class LoggingBootstrap
{
    private const string FileOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] ({SourceContext}) {Message:lj}{NewLine}{Exc}";

    // Dynamic level control: lowering the switch enables verbose diagnostics without a rebuild.
    public static LoggingLevelSwitch LevelSwitch { get; } = new LoggingLevelSwitch(LogEventLevel.Information);

    public static RingBufferSink Ring { get; } = new RingBufferSink();

    private static int _initialized;
    private static string _logDir = string.Empty;

    public static void Init()
    {
        // Exchange makes Init idempotent and thread-safe: only the first caller builds the
        // pipeline, and every later or concurrent call returns at once, leaving Log.Logger
        // untouched.
        if (Interlocked.Exchange(ref _initialized, 1) == 1) return;

        // Resolve the first candidate log directory that's actually writable.
        _logDir = ResolveWritableLogDir();

        var configuration = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LevelSwitch)
            .Enrich.FromLogContext()
            .Enrich.With<InsertIdEnricher>()
            // Scrub exception text before the sensitive-data masker runs, so the {Exc} property
            // used by the file template carries no account name.
            .Enrich.With<ScrubbedExceptionEnricher>()
            .Enrich.WithSensitiveDataMasking(opts =>
            {
                opts.MaskValue = "***";
                opts.Mode = MaskingMode.Globally;
                // Scrub any account names embedded in absolute paths (…\Users\<name>\…).
                opts.MaskingOperators = new List<IMaskingOperator> { new UsersPathMaskingOperator() };
            })
            // The ring lets a crash dump carry recent breadcrumbs.
            .WriteTo.Sink(Ring, LogEventLevel.Debug)
            .WriteTo.Async(a => a.File(
                Path.Combine(_logDir, "launcher-.log"),
                outputTemplate: FileOutputTemplate,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                flushToDiskInterval: TimeSpan.FromSeconds(2)),
                bufferSize: 10000, blockWhenFull: false);

        // Durable telemetry: file-size-rolled disk buffer under the log dir, posted in batches.
        var spoolDir = Path.Combine(_logDir, "http-buffer", "buffer");

        const string Endpoint = "https://telemetry.launcher.example/api/v1/telemetry/logs";

        // Only Warning and above reach the HTTP buffer. With 5,242,880-byte files and 31 retained,
        // the spool holds at most about 155 MB before the oldest buffer files are dropped.
        configuration = configuration.WriteTo.DurableHttpUsingFileSizeRolledBuffers(
            requestUri: Endpoint,
            bufferBaseFileName: spoolDir,
            bufferFileSizeLimitBytes: 5_242_880,
            bufferFileShared: false,
            retainedBufferFileCountLimit: 31,
            logEventLimitBytes: null,
            logEventsInBatchLimit: 1000,
            batchSizeLimitBytes: null,
            period: null,
            flushOnClose: true,
            textFormatter: new TelemetryLogTextFormatter(),
            batchFormatter: new TelemetryLogBatchFormatter(),
            restrictedToMinimumLevel: LogEventLevel.Warning,
            httpClient: new SigningHttpClient());

        Log.Logger = configuration.CreateLogger();
    }

    /// <summary>
    /// Returns the first candidate log directory that can be created and written to. Logging must
    /// never crash the app, so the last resort is the temp directory without a write probe.
    /// </summary>
    private static string ResolveWritableLogDir()
    {
        // Creating the directory is not enough to prove access, so a zero-byte probe file is
        // written and deleted to confirm write permission.
        static string ProbeCreate(string dir)
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, ".writetest");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return dir;
        }

        // Primary: the install-layout-dependent log dir.
        try
        {
            // Any failure here, whether from path resolution, directory creation or the write
            // probe, falls through to the next candidate.
            return ProbeCreate(PathSafety.GetLogDir(AppContext.BaseDirectory, PathSafety.IsVelopackInstall(AppContext.BaseDirectory)));
        }
        catch
        {
        }

        // Second: %LOCALAPPDATA%\RenbeNia\logs — per-user and normally writable.
        try
        {
            return ProbeCreate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenbeNia", "logs"));
        }
        catch
        {
        }

        // Fallback: %TEMP%\RenbeNia\logs.
        var temp = Path.Combine(Path.GetTempPath(), "RenbeNia", "logs");
        // The temp path is returned even if creation fails; the file sink then fails on its own
        // instead of Init throwing.
        try { Directory.CreateDirectory(temp); } catch { }
        return temp;
    }

    // On an unhandled crash, writes the exception plus the ring buffer's recent events to a crash
    // file in the log dir. The file stays on the player's own disk; nothing uploads it. The text is
    // scrubbed before writing. NEVER throws.
    public static void WriteCrashFile(Exception? ex)
    {
        try
        {
            // If Init never ran, _logDir is still empty, so the directory is resolved here to
            // allow a crash dump even before logging is wired.
            var dir = string.IsNullOrEmpty(_logDir) ? ResolveWritableLogDir() : _logDir;
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            sb.AppendLine($"RenbeNia crash — {DateTime.UtcNow:O}");
            sb.AppendLine($"Version: {AppConfig.AppVersion}");
            sb.AppendLine();
            sb.AppendLine(ex?.ToString() ?? "(no exception object)");
            sb.AppendLine();
            sb.AppendLine("--- breadcrumbs ---");
            // Breadcrumbs are rendered from the ring, which receives Debug and above regardless of
            // telemetry's Warning floor, but still only what passes LevelSwitch.
            foreach (var e in Ring.Snapshot())
            {
                var msg = e.RenderMessage(System.Globalization.CultureInfo.InvariantCulture);
                sb.AppendLine($"{e.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{e.Level}] {msg}");
            }
            var path = Path.Combine(dir, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.log");
            // The whole dump, exception text included, goes through the same Users-path scrub as
            // the log pipeline.
            File.WriteAllText(path, LogScrubber.Scrub(sb.ToString()));
        }
        catch
        {
        }
    }

    // Stamps a unique InsertId on every LogEvent at log-call time, so the server can dedupe
    // batches that are replayed from the disk buffer.
    private sealed class InsertIdEnricher : ILogEventEnricher
    {
        /// <summary>
        /// AddPropertyIfAbsent keeps an InsertId already set on the event, so a re-enriched event
        /// keeps its first id.
        /// </summary>
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
            => logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("InsertId", Guid.NewGuid().ToString("D")));
    }

    // Renders ex.ToString() once through LogScrubber into the "Exc" property, so consumers of that
    // property see the account name masked. Does nothing when Exception is null.
    private sealed class ScrubbedExceptionEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            if (logEvent.Exception is null) return;
            var scrubbed = LogScrubber.Scrub(logEvent.Exception.ToString());
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Exc", scrubbed));
        }
    }

    // Masks the account-name segment of …\Users\<name>\… paths in logged values.
    private sealed class UsersPathMaskingOperator : RegexMaskingOperator
    {
        public UsersPathMaskingOperator()
            : base(@"(?<=\\Users\\)[^\\\r\n]+", RegexOptions.IgnoreCase) { }
    }
}

// Masks the account-name segment of …\Users\<name>\… paths in free text.
public static class LogScrubber
{
    private static readonly Regex UsersSegment = new(
        @"(?<=\\Users\\)[^\\\r\n]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string? Scrub(string? input)
    {
        // Null and empty input are returned unchanged, so callers may pass a missing exception
        // string.
        if (string.IsNullOrEmpty(input)) return input;
        return UsersSegment.Replace(input, "***");
    }
}

// Fixed-capacity ring of recent LogEvents, snapshotted into a crash dump for breadcrumbs.
public sealed class RingBufferSink : ILogEventSink
{
    private readonly System.Collections.Concurrent.ConcurrentQueue<LogEvent> _events = new();
    private readonly object _trimLock = new();
    private readonly int _capacity;
    private int _count;

    public RingBufferSink(int capacity = 300)
    {
        // Capacity is clamped to at least 1, so a zero or negative argument still keeps the latest
        // event rather than keeping nothing.
        _capacity = capacity < 1 ? 1 : capacity;
    }

    public void Emit(LogEvent logEvent)
    {
        if (logEvent is null) return;
        _events.Enqueue(logEvent);
        Interlocked.Increment(ref _count);
        // FIFO trim, serialized by a private object so a second trim can't race the first for the
        // last item. Held only around the dequeue operations.
        lock (_trimLock)
        {
            // The count check and the dequeue are not atomic with Enqueue, so a concurrent Emit
            // may leave the queue briefly over capacity; the next trim brings it back to at most
            // _capacity.
            while (_count > _capacity && _events.TryDequeue(out _))
            {
                Interlocked.Decrement(ref _count);
            }
        }
    }

    /// <summary>
    /// ToArray returns a point-in-time copy in FIFO order, so the crash writer can enumerate while
    /// other threads keep emitting.
    /// </summary>
    public IReadOnlyList<LogEvent> Snapshot() => _events.ToArray();
}
