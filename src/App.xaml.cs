/*
 * The launcher's entry point: Main runs the Velopack hook, installs crash logging, builds a
 * generic host holding every service and window, then runs the WPF application. The static _host
 * is the shared state and is built in Main before App exists, which OnStartup and OnExit rely on
 * when they dereference it without checks. OnStartup shows a splash, starts the host, loads
 * settings, emits startup telemetry and waits on three capped prefetches before showing the main
 * window. OnExit ends the telemetry session, flushes it, then stops and disposes the host.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using RenbeNia.Helpers;
using RenbeNia.Services.Abstractions;
using RenbeNia.Services.Implementations;
using RenbeNia.Services.Logging;
using RenbeNia.Services.Security;
using RenbeNia.Services.Telemetry;
using RenbeNia.ViewModels;
using RenbeNia.Views.Windows;
using Velopack;
using Wpf.Ui;

namespace RenbeNia;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App
{
    /// <summary>
    /// Valid only once Main has assigned _host; reading it earlier throws NullReferenceException.
    /// </summary>
    public static IServiceProvider Services => _host.Services;

    /// <summary>
    /// Assigned exactly once in Main, before the App instance is created and run.
    /// </summary>
    static IHost? _host;

    /// <summary>
    /// UseSerilog with no arguments sends host logging to the static Serilog logger, so the logging
    /// bootstrap in Main has to run before this.
    /// </summary>
    static IHost BuildHost()
    {
        return Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices((context, services) =>
                {
                    // Base HttpClient factory with default settings.
                    services.AddHttpClient();

                    // Typed clients for NginxStorageProvider and R2StorageProvider.
                    services.AddHttpClient<NginxStorageProvider>();
                    services.AddHttpClient<R2StorageProvider>();

                    // ChunkedDownloadService — typed client with its own SocketsHttpHandler:
                    // pooled connections, no automatic decompression, no redirects.
                    services.AddHttpClient<ChunkedDownloadService>()
                        .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
                        {
                            PooledConnectionLifetime     = TimeSpan.FromMinutes(15),
                            PooledConnectionIdleTimeout  = TimeSpan.FromMinutes(2),
                            MaxConnectionsPerServer      = 64,
                            AutomaticDecompression       = DecompressionMethods.None,
                            EnableMultipleHttp2Connections = true,
                            // Drain up to 64 KB of a response body so the
                            // connection can return to the pool instead of being discarded.
                            MaxResponseDrainSize          = 64 * 1024,
                            ResponseDrainTimeout          = TimeSpan.FromMilliseconds(100),
                            
                            // Auto-redirect disabled.
                            AllowAutoRedirect            = false,
                        });

                    // Snackbar & Dialog services.
                    services.AddSingleton<ISnackbarService, SnackbarService>();
                    services.AddSingleton<IContentDialogService, ContentDialogService>();

                    // Storage and download services
                    services.AddSingleton<IStorageProvider, R2StorageProvider>();
                    // AddHttpClient registers ChunkedDownloadService as transient, so this
                    // singleton forwarder captures one instance and its HttpClient for the whole
                    // app lifetime; the handler's PooledConnectionLifetime is what still recycles
                    // its connections.
                    services.AddSingleton<IDownloadService>(sp =>
                        sp.GetRequiredService<ChunkedDownloadService>());
                    services.AddSingleton<IIntegrityService, IntegrityService>();
                    services.AddSingleton<IGameLauncherService, GameLauncherService>();

                    // Security services
                    services.AddSingleton<ISignatureService, RsaSignatureService>();

                    // Settings
                    services.AddSingleton<ISettingsService, RegistrySettingsService>();

                    // Auto-update service
                    services.AddSingleton<ILauncherUpdateService, VelopackUpdateService>();

                    // Release signature service
                    services.AddSingleton<IReleaseSignatureService, RsaReleaseSignatureService>();

                    // Server query service
                    services.AddSingleton<IServerQueryService, SampQueryService>();

                    services.AddSingleton<IManifestService, ManifestService>();
                    services.AddSingleton<IBuildSizeCatalog, BuildSizeCatalog>();

                    services.AddSingleton<IBuildSwitcherService, BuildSwitcherService>();
                    services.AddSingleton<IPasswordPromptService, WpfPasswordPromptService>();
                    services.AddSingleton<IInstallLocationService, WpfInstallLocationService>();

                    services.AddSingleton<ITelemetryService, TelemetryService>();

                    // News and info block services backed by the local content cache
                    services.AddSingleton<LocalContentCache>();
                    // Built with its own HttpClient rather than the factory.
                    // GetLeftPart(Authority) keeps only scheme, host and port and drops the path
                    // segment, so the service's requests must carry the full path. Requests time
                    // out after 5 s.
                    services.AddSingleton<INewsService>(sp =>
                        new HttpNewsService(
                            new HttpClient
                            {
                                BaseAddress = new Uri(new Uri("https://api-launcher.example/api/v1").GetLeftPart(UriPartial.Authority)),
                                Timeout = TimeSpan.FromSeconds(5),
                            },
                            sp.GetRequiredService<LocalContentCache>()));
                    // Same client setup as the news service, and both share the singleton
                    // LocalContentCache.
                    services.AddSingleton<IInfoBlockService>(sp =>
                        new HttpInfoBlockService(
                            new HttpClient
                            {
                                BaseAddress = new Uri(new Uri("https://api-launcher.example/api/v1").GetLeftPart(UriPartial.Authority)),
                                Timeout = TimeSpan.FromSeconds(5),
                            },
                            sp.GetRequiredService<LocalContentCache>()));

                    // ViewModels
                    services.AddSingleton<DashboardViewModel>();
                    // Transient, so each resolution yields a fresh view model, unlike the
                    // singleton dashboard.
                    services.AddTransient<SettingsViewModel>();

                    // Windows
                    services.AddSingleton<MainWindow>();
                    // Transient windows: OnStartup resolves LoadingWindow once, and SettingsWindow
                    // is a new instance on each resolution.
                    services.AddTransient<LoadingWindow>();
                    services.AddTransient<SettingsWindow>();
                })
            .Build();
    }

    /// <summary>
    /// WPF needs the entry thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // 1) Velopack hook before anything else.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Remove the launcher's registry settings on uninstall.
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(AppConfig.RegistryKey, throwOnMissingSubKey: false); }
                catch { }
            })
            .Run();

        // 2) Global exception handler.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        // 3) Serilog — before any other host code.
        try { LoggingBootstrap.Init(); }
        catch { }

        // 4) Telemetry context.
        try { TelemetryContext.InitEarly(); }
        catch { }

        // 5) Encoding provider for code-page encodings.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
        catch { }

        // This is outside any try, so an exception here leaves Main and reaches only the AppDomain
        // handler subscribed above.
        CultureBootstrap.EnsureUsableCulture();

        try
        {
            // The host is built here but not started; StartAsync runs in OnStartup after the
            // splash is visible.
            _host = BuildHost();

            var app = new App();

            // InitializeComponent loads Application-level resources after the host is built.
            app.InitializeComponent();
            // Run blocks until the application shuts down; OnStartup and OnExit both execute
            // inside this call.
            app.Run();
        }
        catch (Exception ex)
        {
            // Covers failures in building the host and any exception that escapes the WPF run
            // loop.
            Log.Fatal(ex, "Unhandled exception during launcher startup");
            LoggingBootstrap.WriteCrashFile(ex);
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Every step sits in one swallowing try, because the handler may run while the process is
    /// terminating and must not throw itself. ex is null when the thrown object is not an
    /// Exception.
    /// </summary>
    static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            var ex = e.ExceptionObject as Exception;
            Log.Fatal(ex, "AppDomain unhandled exception (IsTerminating: {IsTerminating})", e.IsTerminating);
            LoggingBootstrap.WriteCrashFile(ex);
            Log.CloseAndFlush();
        }
        catch { }
    }

    void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Log.Fatal(e.Exception, "Dispatcher unhandled exception");
            LoggingBootstrap.WriteCrashFile(e.Exception);
        }
        catch { }
        // Set after the try, so it applies even if logging failed; marking the exception handled
        // keeps WPF from terminating the application.
        e.Handled = true;
    }

    static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            Log.Error(e.Exception, "Unobserved task exception");
        }
        catch { }
        // Marking it observed stops the exception from being escalated once the faulted task is
        // finalized.
        e.SetObserved();
    }

    /// <summary>
    /// async void: exceptions thrown after the first await are raised on the dispatcher and reach
    /// OnDispatcherUnhandledException.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ProcessPerformance.DisableBackgroundThrottling();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // The splash is shown before the host starts, so it stays visible during host startup.
        var loadingWindow = _host.Services.GetRequiredService<LoadingWindow>();
        loadingWindow.Show();

        await _host.StartAsync();

        try
        {
            // LoadAsync has to finish before Settings is read. InstallId and Build are copied into
            // TelemetryContext before the first event is tracked.
            await _host.Services.GetRequiredService<ISettingsService>().LoadAsync(default);
            var settings = _host.Services.GetRequiredService<ISettingsService>().Settings;
            TelemetryContext.InstallId = settings.InstallId;
            TelemetryContext.Build = settings.ActiveBuild;

            var telemetry = _host.Services.GetRequiredService<ITelemetryService>();
            telemetry.Track("app_started", new
            {
                build = _host.Services.GetRequiredService<ISettingsService>().Settings.ActiveBuild,
                version = _host.Services.GetRequiredService<ILauncherUpdateService>().CurrentVersion,
                os = Environment.OSVersion.VersionString,
            });
            telemetry.StartSession();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Telemetry startup emit failed (non-fatal)");
        }

        // All three fetches start before any waiting, so they run concurrently.
        var prefetch = _host.Services.GetRequiredService<IBuildSizeCatalog>().PrefetchAsync(default);
        var news = _host.Services.GetRequiredService<INewsService>().FetchAsync(CancellationToken.None);
        var infoCards = _host.Services.GetRequiredService<IInfoBlockService>().FetchAsync(CancellationToken.None);

        // Splash stays at least 2 s; each prefetch gets at most 3 s.
        await Task.WhenAll(
            Task.Delay(2000),
            Task.WhenAny(prefetch, Task.Delay(3000)),
            Task.WhenAny(news, Task.Delay(3000)),
            Task.WhenAny(infoCards, Task.Delay(3000)));

        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        mainWindow.Show();
        // WPF makes the first window opened, the splash, the Application.MainWindow, so it is
        // reassigned to the real main window before the splash closes.
        MainWindow = mainWindow;

        // Fades the splash out only after the main window is already on screen.
        await loadingWindow.FadeOutAndCloseAsync(TimeSpan.FromMilliseconds(300));
    }

    /// <summary>
    /// Waits for the flush and the host's stop here, so the exit goes on only after them: an await
    /// would return to WPF, which then shuts the dispatcher down before the rest runs.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // GetService returns null rather than throwing when nothing is registered, which keeps
            // the exit path going.
            var telemetry = _host.Services.GetService<ITelemetryService>();
            if (telemetry != null)
            {
                telemetry.EndSession();
                // Flushing is capped at 3 s so a slow telemetry endpoint cannot hold the exit. It
                // runs off the UI thread, so the wait cannot block its own continuations.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                Task.Run(() => telemetry.FlushAsync(cts.Token)).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Telemetry exit flush failed (non-fatal)");
        }

        // Stopping runs off the UI thread for the same reason as the flush. The host is disposed
        // next, and Log.CloseAndFlush comes after both so that host shutdown messages are still
        // written.
        Task.Run(() => _host.StopAsync()).GetAwaiter().GetResult();
        _host.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
