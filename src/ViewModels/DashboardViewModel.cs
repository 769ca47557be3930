/*
 * Drives the launcher's dashboard. It works out from the disk and the saved settings whether the
 * game is installed, damaged or interrupted, and shows the result as a status card, button flags
 * and badges that the view binds to. Installs, updates, build switches, repairs and the CEF toggle
 * all go through one download pipeline. That pipeline chooses a folder, fetches the server
 * manifest, downloads the queued files in parallel with retries and combined progress, then
 * commits the manifest and clears a pending marker file. Launching checks the nickname, install
 * state and path length, looks for updates, asks for a server password and handles blocked
 * launches or launches that need admin rights. Server polling, news slides, info cards and the
 * launcher self-update run alongside, and their background results reach the bound properties
 * through the UI dispatcher.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenbeNia.Helpers;
using RenbeNia.Models;
using RenbeNia.Services.Abstractions;
using RenbeNia.Services.Telemetry;
using RenbeNia.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Application=System.Windows.Application;

namespace RenbeNia.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly IGameLauncherService _gameLauncher;
    private readonly IIntegrityService _integrityService;
    private readonly IDownloadService _downloadService;
    private readonly IStorageProvider _storageProvider;
    private readonly IServerQueryService _serverQuery;
    private readonly ISettingsService _settingsService;
    private readonly IManifestService _manifestService;
    private readonly IBuildSizeCatalog _buildSizeCatalog;
    private readonly ISnackbarService _snackbarService;
    private readonly ILauncherUpdateService _launcherUpdate;
    private readonly IPasswordPromptService _passwordPromptService;
    private readonly IInstallLocationService _installLocationService;
    private readonly INewsService _newsService;
    private readonly IInfoBlockService _infoBlockService;
    private readonly ITelemetryService _telemetry;
    private readonly ILogger<DashboardViewModel> _logger;
    /// <summary>
    /// Copied from each server poll result on the UI thread and read by PlayAsync to decide whether
    /// to ask for a password before launching; it stays false until the first poll arrives.
    /// </summary>
    private bool _serverHasPassword;

    [ObservableProperty] private string _welcomeMessage = "Ласкаво просимо до BrataVia!";
    [ObservableProperty] private bool _isGameInstalled;
    [ObservableProperty] private string _gameVersion = "Перевірка...";
    /// <summary>
    /// Starting text only; it is replaced by SetStatus once CheckGameStatusAsync or the launcher
    /// update check finishes.
    /// </summary>
    [ObservableProperty] private string _statusMessage = "ВСЕ ГОТОВО ДО ГРИ";
    [ObservableProperty] private string _statusSubtitle = "Остання версія встановлена · приємної гри!";
    [ObservableProperty] private string _statusBadgeText = string.Empty;
    [ObservableProperty] private bool _statusBadgeHasDot;
    /// <summary>
    /// The four brush and icon properties below are computed from this value; OnStatusKindChanged
    /// raises their change notifications.
    /// </summary>
    [ObservableProperty] private GameStatusKind _statusKind;
    [ObservableProperty] private string _launcherVersion = "v1.0.0";
    /// <summary>
    /// A percentage from 0 to 100 of the bytes done across the whole download queue, or the
    /// integrity percentage while a verify runs.
    /// </summary>
    [ObservableProperty] private double _downloadProgress;
    [ObservableProperty] private string _downloadSpeed = "";
    [ObservableProperty] private string _downloadSpeedWithEta = "";
    [ObservableProperty] private string _downloadProgressLabel = "";
    [ObservableProperty] private string _downloadHeaderMessage = "Завантажуємо файли гри...";
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private bool _isLaunching;
    /// <summary>
    /// Mirrors the download service's pause state for the button; PauseDownload and the progress
    /// timer test the service's own IsPaused, not this flag.
    /// </summary>
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private string _nickname = string.Empty;
    /// <summary>
    /// Debounce token for nickname saves; each edit cancels the save still pending from the
    /// previous edit.
    /// </summary>
    private CancellationTokenSource? _nicknameSaveCts;
    /// <summary>
    /// Shared by DownloadGameAsync, VerifyFilesAsync and the CEF enable download, so CancelDownload
    /// cancels whichever of them currently holds it; null when none is running.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    /// <summary>
    /// Computed from StatusKind on every read with no backing field, so OnStatusKindChanged must
    /// raise their notifications or the view keeps showing the old colours.
    /// </summary>
    public Brush StatusAccentBrush => GameStatusStyles.AccentBrush(StatusKind);
    public Brush StatusCircleBgBrush => GameStatusStyles.CircleBgBrush(StatusKind);
    public Brush StatusCardStrokeBrush => GameStatusStyles.CardStrokeBrush(StatusKind);
    public string StatusIconSource => GameStatusStyles.IconSource(StatusKind);
    /// <summary>
    /// Badge text that is only whitespace counts as no badge.
    /// </summary>
    public bool HasStatusBadge => !string.IsNullOrWhiteSpace(StatusBadgeText);

    /// <summary>
    /// Sets all five status fields together, so a call that leaves out the subtitle or badge clears
    /// them to empty instead of keeping the previous values. Code that assigns only StatusMessage
    /// (pause, retry wait, cancel) leaves the rest of the card as it was.
    /// </summary>
    private void SetStatus(GameStatusKind kind, string title, string subtitle = "", string badge = "", bool badgeHasDot = false)
    {
        StatusKind = kind;
        StatusMessage = title;
        StatusSubtitle = subtitle;
        StatusBadgeText = badge;
        StatusBadgeHasDot = badgeHasDot;
    }

    public string PauseButtonText => IsPaused ? "ПРОДОВЖИТИ" : "ПАУЗА";

    public string PauseButtonIconSource => IsPaused
        ? "pack://application:,,,/Assets/icons/playback/play-50.png"
        : "pack://application:,,,/Assets/icons/playback/pause-50.png";

    /// <summary>
    /// These three flags pick the primary action: healthy install means play, no install means
    /// download, and a recommended repair means repair. Every one of them is false while
    /// IsDownloading is true. Example: an installed game with a missing file gives IsReadyToPlay
    /// false, IsReadyToDownload false and IsRepairActionable true.
    /// </summary>
    public bool IsReadyToPlay => IsGameInstalled && !IsDownloading && !IsRepairRecommended;

    public bool IsReadyToDownload => !IsGameInstalled && !IsDownloading && !IsRepairRecommended;

    public bool IsRepairActionable => IsRepairRecommended && !IsDownloading;

    /// <summary>
    /// Each observable input of the computed flags raises notifications for the flags that read it,
    /// so a new input to those flags needs its own hook here.
    /// </summary>
    partial void OnIsGameInstalledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsReadyToPlay));
        OnPropertyChanged(nameof(IsReadyToDownload));
    }

    partial void OnStatusBadgeTextChanged(string value) => OnPropertyChanged(nameof(HasStatusBadge));

    partial void OnStatusKindChanged(GameStatusKind value)
    {
        OnPropertyChanged(nameof(StatusAccentBrush));
        OnPropertyChanged(nameof(StatusCircleBgBrush));
        OnPropertyChanged(nameof(StatusCardStrokeBrush));
        OnPropertyChanged(nameof(StatusIconSource));
    }

    /// <summary>
    /// Also re-queries SwitchBuildCommand, so the build switch stays disabled for the whole
    /// download.
    /// </summary>
    partial void OnIsDownloadingChanged(bool value)
    {
        SwitchBuildCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsReadyToPlay));
        OnPropertyChanged(nameof(IsReadyToDownload));
        OnPropertyChanged(nameof(IsRepairActionable));
    }

    partial void OnIsRepairRecommendedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsReadyToPlay));
        OnPropertyChanged(nameof(IsReadyToDownload));
        OnPropertyChanged(nameof(IsRepairActionable));
    }

    partial void OnIsPausedChanged(bool value)
    {
        OnPropertyChanged(nameof(PauseButtonText));
        OnPropertyChanged(nameof(PauseButtonIconSource));
    }

    /// <summary>
    /// Copies each edit into the settings at once but saves only after 600 ms without another edit.
    /// Typing five characters quickly cancels four of the delays and writes once. The continuation
    /// runs on the thread pool, so SaveAsync starts off the UI thread and its task is not awaited.
    /// </summary>
    partial void OnNicknameChanged(string value)
    {
        // Returns early while the settings service field is still null.
        if (_settingsService is null) return;
        _settingsService.Settings.Nickname = value;
        _nicknameSaveCts?.Cancel();
        _nicknameSaveCts = new CancellationTokenSource();
        var token = _nicknameSaveCts.Token;
        _ = Task.Delay(600, token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            _ = _settingsService.SaveAsync();
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Placeholder text until the first server poll result replaces it.
    /// </summary>
    [ObservableProperty] private string _serverHostName = "Завантаження...";
    [ObservableProperty] private string _serverPlayers = "0";
    [ObservableProperty] private bool _isServerOnline;
    [ObservableProperty] private string _currentBuildName = "СТАНДАРТНА";
    [ObservableProperty] private int _serverPing;
    [ObservableProperty] private bool _isRepairRecommended;
    /// <summary>
    /// Starts red, the same colour used for an offline server, until the first poll sets it.
    /// </summary>
    [ObservableProperty] private string _pingColor = "#A4141B";
    /// <summary>
    /// The GamePath last acted on. CheckGameStatusAsync and OnSettingsServiceChanged both write it,
    /// so a settings save that keeps the same path does not start another status check.
    /// </summary>
    private string? _lastSeenGamePath;
    /// <summary>
    /// Stops a second CEF toggle from starting while the first one is still saving, pruning or
    /// downloading.
    /// </summary>
    private bool _cefToggleInFlight;
    private NewsItem? _activeSlide;
    private int _activeSlideIndex;

    public ObservableCollection<NewsItem> NewsSlides { get; } = new();

    /// <summary>
    /// Index 0 is the read-only online card, which server polls keep replacing; ApplyInfo only
    /// touches the entries after it.
    /// </summary>
    public ObservableCollection<InfoCard> InfoCards { get; }

    /// <summary>
    /// If a file with this name exists in the game folder, a download or repair started and has not
    /// finished; the code only tests whether the file exists.
    /// </summary>
    private const string DownloadPendingMarkerName = ".bratavia-download-pending";
    /// <summary>
    /// With MaxFileRetries at 3, a file gets up to four attempts. RetryDelays holds the wait after
    /// each of the first three failures and is indexed by the attempt number.
    /// </summary>
    private const int MaxFileRetries = 3;
    private static readonly TimeSpan[] RetryDelays =
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Calls the handler synchronously on whichever thread reports. Progress&lt;T&gt; instead posts
    /// to the synchronization context captured when it was created. The parallel download workers
    /// rely on this to add byte deltas at once, which is why their handler uses Interlocked.
    /// </summary>
    private sealed class ImmediateProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        public ImmediateProgress(Action<T> handler) => _handler = handler;
        public void Report(T value) => _handler(value);
    }

    /// <summary>
    /// Stores the services, then starts background work in an order that matters. InfoCards exists
    /// before the server status handler can index it. The status check, the launcher update check
    /// and the news and info loads all start without being awaited, so the constructor returns
    /// before any of them finishes.
    /// </summary>
    public DashboardViewModel(
        IGameLauncherService gameLauncher,
        IIntegrityService integrityService,
        IDownloadService downloadService,
        IStorageProvider storageProvider,
        IServerQueryService serverQuery,
        ISettingsService settingsService,
        IManifestService manifestService,
        IBuildSizeCatalog buildSizeCatalog,
        ISnackbarService snackbarService,
        ILauncherUpdateService launcherUpdate,
        IPasswordPromptService passwordPromptService,
        IInstallLocationService installLocationService,
        INewsService newsService,
        IInfoBlockService infoBlockService,
        ITelemetryService telemetry,
        ILogger<DashboardViewModel> logger)
    {
        _gameLauncher = gameLauncher;
        _integrityService = integrityService;
        _downloadService = downloadService;
        _storageProvider = storageProvider;
        _serverQuery = serverQuery;
        _settingsService = settingsService;
        _manifestService = manifestService;
        _buildSizeCatalog = buildSizeCatalog;
        _snackbarService = snackbarService;
        _launcherUpdate = launcherUpdate;
        _passwordPromptService = passwordPromptService;
        _installLocationService = installLocationService;
        _newsService = newsService;
        _infoBlockService = infoBlockService;
        _telemetry = telemetry;
        // Built before StatusChanged is subscribed, because OnServerStatusChanged reads
        // InfoCards[0].
        InfoCards = new ObservableCollection<InfoCard>
        {
            InfoCard.CreateOnlineCard("—"),
        };
        _logger = logger;

        LauncherVersion = "v" + _launcherUpdate.CurrentVersion;

        _serverQuery.StatusChanged += OnServerStatusChanged;
        _serverQuery.StartPolling();

        _settingsService.SettingsChanged += OnSettingsServiceChanged;

        // Fire-and-forget: it runs synchronously up to its first await, and any failure is caught
        // inside it and shown as the error card.
        _ = CheckGameStatusAsync();
        _ = CheckForLauncherUpdateAsync();
        AdoptOrFetch();
    }

    /// <summary>
    /// Every change takes the saved nickname, so a name edited in Settings is not written back by
    /// the next launch. Only a change of GamePath starts a new status check. The comparison ignores
    /// case, so "C:\Games" and "c:\games" count as the same folder.
    /// </summary>
    private void OnSettingsServiceChanged()
    {
        // Marshalled to the UI thread because Nickname is bound. Assigning a different value also
        // triggers OnNicknameChanged and its debounced save.
        RunOnUiThread(() => Nickname = _settingsService.Settings.Nickname);

        var newPath = _settingsService.Settings.GamePath;
        // string.Equals treats two nulls as equal, so a path that stays unset also returns here
        // without a new check.
        if (string.Equals(newPath, _lastSeenGamePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastSeenGamePath = newPath;
        _ = CheckGameStatusAsync();
    }

    // Runs the action on the UI dispatcher regardless of which thread we're
    // running on. No-op where Application.Current is null.
    private static void RunOnUiThread(Action action)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        // Invoke blocks the caller until the action has run; when called on the UI thread it runs
        // the action inline.
        app.Dispatcher.Invoke(action);
    }

    /// <summary>
    /// Works like RunOnUiThread but returns the dispatcher operation's task, so callers can await
    /// UI work without blocking their own thread. With no Application the task is already complete
    /// and the action never runs.
    /// </summary>
    private static Task RunOnUiThreadAsync(Action action)
    {
        var app = Application.Current;
        if (app is null)
        {
            return Task.CompletedTask;
        }

        return app.Dispatcher.InvokeAsync(action).Task;
    }

    // Shows the non-admin security-block modal on the UI thread with the main
    // window dimmed, and returns the user's decision: whether to retry the
    // operation and whether to remember "always run as admin" for game launch.
    private async Task<(bool Retry, bool AlwaysAdmin)> ShowSecurityBlockDialogAsync(
        SecurityBlockOperation operation)
    {
        // Read before switching to the UI thread; an unset path is passed to the dialog as an
        // empty string.
        var gamePath = _settingsService.Settings.GamePath ?? string.Empty;
        var retry = false;
        var alwaysAdmin = false;

        await RunOnUiThreadAsync(() =>
        {
            var mainWindow = App.Services.GetService<MainWindow>();
            try
            {
                mainWindow?.SetModalBlur(true);
                // The out value goes into a captured local, which is read only after the awaited
                // dispatcher call has completed.
                retry = SecurityBlockWindow.Show(mainWindow, operation, gamePath, out alwaysAdmin);
            }
            finally
            {
                // The blur is removed in finally, so an exception from the dialog does not leave
                // the main window dimmed.
                mainWindow?.SetModalBlur(false);
            }
        }).ConfigureAwait(false);

        return (retry, alwaysAdmin);
    }

    // Shown (with the main window dimmed) when the retired "Графіка+" build is
    // about to be used. Returns whether the user acknowledged the switch to the
    // standard build.
    private async Task<bool> ShowGraphicsRetiredWarningAsync()
    {
        var mainWindow = App.Services.GetService<MainWindow>();
        var acknowledged = false;
        await RunOnUiThreadAsync(() =>
        {
            try
            {
                mainWindow?.SetModalBlur(true);
                acknowledged = ConfirmDialog.ShowAcknowledge(
                    mainWindow,
                    "ЗБІРКУ «ГРАФІКА+» ВИВЕДЕНО З УЖИТКУ",
                    "Збірка «Графіка+» більше не підтримується. Гру буде переведено на стандартну збірку — частину файлів буде перезавантажено.",
                    "ПРОДОВЖИТИ",
                    SymbolRegular.ArrowRight48);
            }
            finally
            {
                mainWindow?.SetModalBlur(false);
            }
        }).ConfigureAwait(false);
        // False when the dialog was closed without acknowledging, or when there is no Application,
        // since the dialog then never ran.
        return acknowledged;
    }

    // Relaunches the launcher elevated (verb=runas). Returns false if the
    // process couldn't be started at all (e.g. the user declined UAC).
    private bool TryRelaunchAsAdmin()
    {
        try
        {
            // Environment.ProcessPath is the running executable; null or empty means there is
            // nothing to restart.
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
            {
                return false;
            }

            // UseShellExecute must be true for the runas verb to take effect. The new process
            // starts on its own, and this one keeps running until the caller shuts it down.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Relaunch-as-admin failed or was declined by user");
            return false;
        }
    }

    // True if the exception chain contains a GameFileAccessDeniedException
    // (a file was present but couldn't be read/written). This is what drives the
    // non-admin security-block flow.
    private static bool IsAccessDeniedException(Exception? ex)
    {
        // Walks the whole chain: each inner exception of an AggregateException is checked in turn,
        // and any other exception is followed through InnerException. Example: an
        // AggregateException from parallel downloads that wraps an IOException, which in turn
        // wraps the access-denied exception, still returns true.
        if (ex is null) return false;
        if (ex is GameFileAccessDeniedException) return true;
        if (ex is AggregateException agg)
        {
            return agg.InnerExceptions.Any(IsAccessDeniedException);
        }
        return IsAccessDeniedException(ex.InnerException);
    }

    // True when an installed game is on the retired "graphics" build and has to
    // be switched to the standard one.
    internal static bool ShouldRetireGraphics(bool gameInstalled, string activeBuild) =>
        gameInstalled && string.Equals(activeBuild, "graphics", StringComparison.OrdinalIgnoreCase);

    // The manifest lists relative paths; mutable runtime files users can
    // edit/delete legitimately must never make the game look "broken".
    private static string? FindFirstMissingFile(GameManifest manifest, string gamePath)
    {
        // Stops at the first missing file and returns its manifest path. Mutable runtime files are
        // never checked, and entries that would resolve outside gamePath are skipped rather than
        // reported.
        try
        {
            foreach (var f in manifest.Files)
            {
                if (ManagedFileFilter.IsMutableRuntimeFile(f.Path)) continue;
                if (!PathSafety.IsInside(gamePath, f.Path)) continue;

                var full = Path.Combine(gamePath, f.Path);
                if (!File.Exists(full))
                {
                    return f.Path;
                }
            }
        }
        catch
        {
            // best-effort
        }
        // Null means no missing file was found. An exception during the walk also ends here, so
        // the install then counts as complete.
        return null;
    }

    // The components enabled by the current settings — see ComponentPolicy.EnabledComponents.
    private ISet<string> EnabledComponents() =>
        ComponentPolicy.EnabledComponents(_settingsService.Settings);

    // The full manifest as served, minus files whose component the user has
    // switched off. Everything that needs "the users installed files" — integrity
    // checks, repairs, game analysis, the download queue — must go through this, or
    // disabled components get reinstalled against the user's wishes. Callers that
    // need to act on the full set (removing files of a now-disabled component) keep
    // the original manifest and use ComponentPolicy.InactiveFiles directly.
    private GameManifest EffectiveManifest(GameManifest full) =>
        full with { Files = ComponentPolicy.ActiveFiles(full, EnabledComponents()) };

    // Deletes files of components the user has switched off (e.g. disabling CEF) and
    // forgets their entries from the local manifest, so the toggle takes effect
    // without forcing a verify. Best-effort; the next launch/verify also converges.
    private async Task RemoveInactiveComponentFilesAsync(GameManifest full, string gamePath)
    {
        // Works on the full manifest, because the files to drop are exactly the entries
        // EffectiveManifest leaves out. Nothing is touched when every component is enabled.
        var inactive = ComponentPolicy.InactiveFiles(full, EnabledComponents());
        if (inactive.Count == 0)
        {
            return;
        }

        // The returned list is used only for the log line; an empty result is not an error.
        var removed = await _manifestService.DeleteFilesIfPresentAsync(inactive, gamePath);
        if (removed.Count > 0)
        {
            _logger.LogInformation("Removed {Count} disabled-component file(s) from disk", removed.Count);
        }
    }

    /// <summary>
    /// Picks the ready card or the not-installed card from IsGameInstalled alone, so callers set
    /// IsGameInstalled and GameVersion before calling it.
    /// </summary>
    private void SetIdleStatus()
    {
        if (IsGameInstalled)
        {
            // Example: GameVersion "v1.4" with build "СТАНДАРТНА" gives the badge "v1.4 ·
            // СТАНДАРТНА". An empty version, or one starting with "НЕ" such as "НЕ ВСТАНОВЛЕНО",
            // shows only the build name.
            var badge = string.IsNullOrWhiteSpace(GameVersion) || GameVersion.StartsWith("НЕ", StringComparison.Ordinal)
                ? CurrentBuildName
                : $"{GameVersion} · {CurrentBuildName}";
            SetStatus(GameStatusKind.Ready, "ВСЕ ГОТОВО ДО ГРИ", "Остання версія встановлена · приємної гри!", badge, badgeHasDot: true);
        }
        else
        {
            // The badge shows the catalog's size estimate for the active build as the expected
            // download, formatted by ByteSize.
            var estimatedBytes = _buildSizeCatalog.SizeFor(_settingsService.Settings.ActiveBuild);
            SetStatus(GameStatusKind.NotInstalled, "ГРУ НЕ ВСТАНОВЛЕНО", "Натисніть «ЗАВАНТАЖИТИ», щоб почати встановлення", ByteSize.Format(estimatedBytes), badgeHasDot: false);
        }
    }

    /// <summary>
    /// Raised by the polling service, possibly off the UI thread, so every bound property and the
    /// InfoCards collection are updated through the dispatcher.
    /// </summary>
    private void OnServerStatusChanged(ServerStatus status)
    {
        RunOnUiThread(() =>
        {
            _serverHasPassword = status.HasPassword;
            IsServerOnline = status.IsOnline;
            ServerHostName = status.HostName;
            ServerPlayers = $"{status.Players}";
            // The online card is replaced rather than changed in place, which raises a Replace
            // notification on the collection. This is skipped once index 0 is no longer the
            // read-only online card.
            if (InfoCards.Count > 0 && InfoCards[0].IsReadOnlyOnline)
            {
                InfoCards[0] = InfoCard.CreateOnlineCard(ServerPlayers ?? "—");
            }
            ServerPing = status.Ping;

            // Offline or above 120 ms is red, 60 to 120 ms is orange, and below 60 ms is green.
            // Example: 120 ms is orange, 121 ms is red and 59 ms is green.
            if (!status.IsOnline || status.Ping > 120)
            {
                PingColor = "#A4141B"; // Red
            }
            else if (status.Ping >= 60)
            {
                PingColor = "#FFA500"; // Orange
            }
            else
            {
                PingColor = "#209E24"; // Green
            }
        });
    }

    /// <summary>
    /// Reloads settings, then classifies the folder by two facts: whether both the game executable
    /// and samp.dll exist, and whether the pending marker exists. Files present without the marker
    /// lead to a manifest check. Files with the marker mean a damaged install. The marker alone
    /// means an interrupted first download. Neither means not installed.
    /// </summary>
    private async Task CheckGameStatusAsync()
    {
        try
        {
            // Reloads from storage every time, so a change saved elsewhere is picked up before the
            // path and build are read.
            await _settingsService.LoadAsync();
            var gamePath = _settingsService.Settings.GamePath;
            // Recorded here so OnSettingsServiceChanged can tell whether a later change moved the
            // folder.
            _lastSeenGamePath = gamePath;

            RunOnUiThread(() => Nickname = _settingsService.Settings.Nickname);

            var gtaSaExe = Path.Combine(gamePath, "gta_sa.exe");
            var sampDll = Path.Combine(gamePath, "samp.dll");
            var activeBuild = _settingsService.Settings.ActiveBuild;
            // Falls back to the raw slug, upper-cased, when BuildsConfig has no entry for it.
            var buildInfo = BuildsConfig.Builds.FirstOrDefault(b => b.Slug == activeBuild);
            CurrentBuildName = (buildInfo?.Name ?? activeBuild).ToUpperInvariant();

            // Both files must exist for the install to count; PlayAsync checks only the
            // executable.
            var installPresent = File.Exists(gtaSaExe) && File.Exists(sampDll);
            var wasInterrupted = IsDownloadInterrupted(gamePath);

            if (installPresent && !wasInterrupted)
            {
                var localManifest = await _manifestService.GetLocalManifestAsync(activeBuild);

                // Filesystem walk for every active file runs off the UI thread.
                // The local manifest (last successful install) is the expected file set.
                var missingFile = localManifest is null
                    ? null
                    : await Task.Run(() => FindFirstMissingFile(EffectiveManifest(localManifest), gamePath));

                // A missing file keeps IsGameInstalled true but sets IsRepairRecommended, which
                // switches the primary action to repair.
                if (missingFile is not null)
                {
                    IsGameInstalled = true;
                    IsRepairRecommended = true;
                    GameVersion = "ПОШКОДЖЕНО";
                    SetStatus(GameStatusKind.Warning, "ГРА МОЖЕ БУТИ ПОШКОДЖЕНА", "Частина файлів відсутня (можливо, видалив антивірус). Натисніть «ВІДНОВИТИ»");
                    _logger.LogWarning("Missing manifest file at {Path}: {File} (antivirus deletion?)", gamePath, missingFile);
                }
                else
                {
                    IsGameInstalled = true;
                    IsRepairRecommended = false;
                    // Without a local manifest no file was checked, so the install is accepted and
                    // shown with a plain installed label instead of a version.
                    GameVersion = localManifest is not null ? $"v{localManifest.Version}" : "ВСТАНОВЛЕНО";
                    SetIdleStatus();
                    _logger.LogInformation("Game found at {Path}", gamePath);
                }
            }
            else if (wasInterrupted && installPresent)
            {
                // User cancelled an update mid-download - files are in an unknown state.
                // Warn and offer Restore Missing Files.
                IsGameInstalled = true;
                IsRepairRecommended = true;
                GameVersion = "ПОШКОДЖЕНО";
                SetStatus(GameStatusKind.Warning, "ГРА МОЖЕ БУТИ ПОШКОДЖЕНА", "Завантаження було перервано під час оновлення. Натисніть «ВІДНОВИТИ»");
                _logger.LogInformation("Broken install detected at {Path} (mid-update cancel)", gamePath);
            }
            else if (wasInterrupted)
            {
                // The marker exists but the game files do not, so the first install stopped
                // partway; download stays the primary action instead of repair.
                IsGameInstalled = false;
                IsRepairRecommended = false;
                GameVersion = "НЕ ВСТАНОВЛЕНО";
                SetStatus(GameStatusKind.Warning, "ЗАВАНТАЖЕННЯ ПЕРЕРВАНО", "Натисніть «ЗАВАНТАЖИТИ», щоб спробувати ще раз");
                _logger.LogInformation("Interrupted download detected at {Path}", gamePath);
            }
            else
            {
                IsGameInstalled = false;
                IsRepairRecommended = false;
                GameVersion = "НЕ ВСТАНОВЛЕНО";
                SetIdleStatus();
                _logger.LogInformation("Game not found at {Path}", gamePath);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a failed settings load, leaves IsGameInstalled and
            // IsRepairRecommended at their previous values and changes only the card and the
            // version text.
            _logger.LogError(ex, "Failed to check game status");
            SetStatus(GameStatusKind.Error, "ПОМИЛКА ПЕРЕВІРКИ", "Не вдалося визначити стан гри");
            GameVersion = "НЕВІДОМО";
        }
    }

    /// <summary>
    /// Runs a fixed sequence of checks before launching, and each one can end the command early:
    /// nickname, save, install and marker, retired build, path length, update check, server
    /// password, then pruning of disabled components. IsLaunching blocks re-entry, and the finally
    /// block clears it on every exit.
    /// </summary>
    [RelayCommand]
    private async Task PlayAsync()
    {
        if (IsLaunching || IsDownloading)
        {
            return;
        }

        IsLaunching = true;
        try
        {
            var settings = _settingsService.Settings;

            // SA-MP nicknames must be 3-20 [A-Za-z0-9_]. Reject invalid ones at the UI step
            // instead of letting the game close silently client-side.
            if (!System.Text.RegularExpressions.Regex.IsMatch(Nickname, "^[A-Za-z0-9_]{3,20}$"))
            {
                // Example: "Player_1" passes, while "ab" (too short), a 21-character name, or a
                // name with a space or a Cyrillic letter fails.
                SetStatus(GameStatusKind.Error, "НЕВАЛІДНИЙ НІКНЕЙМ", "Лише латиниця, цифри та «_» (3–20 символів)");
                _snackbarService.Show("Невалідний нікнейм", "SA-MP підтримує лише латинські літери, цифри та символ _ (3–20 символів).", ControlAppearance.Danger, null, TimeSpan.FromSeconds(4));
                IsLaunching = false;
                return;
            }

            // Saved before launching, so the chosen name persists even if the launch fails; the
            // debounced save from OnNicknameChanged may still run as well.
            settings.Nickname = Nickname;
            await _settingsService.SaveAsync();
            var gamePath = settings.GamePath;
            var gtaSaExe = Path.Combine(gamePath, "gta_sa.exe");

            // Only the executable is tested here, unlike CheckGameStatusAsync, which also needs
            // samp.dll.
            var installPresent = File.Exists(gtaSaExe);
            var wasInterrupted = IsDownloadInterrupted(gamePath);

            // This branch must come before the next one, which would otherwise treat an
            // interrupted update as a fresh install and start downloading the standard build.
            if (installPresent && wasInterrupted)
            {
                // The user cancelled an update mid-download. Files are in an unknown
                // state. Warn them explicitly and offer Restore.
                IsLaunching = false;
                IsGameInstalled = true;
                IsRepairRecommended = true;
                GameVersion = "ПОШКОДЖЕНО";
                SetStatus(GameStatusKind.Warning, "ГРА МОЖЕ БУТИ ПОШКОДЖЕНА", "Завантаження було перервано під час оновлення. Натисніть «ВІДНОВИТИ»");
                return;
            }

            // The game can't be found, or a download was interrupted: install the
            // base "Стандартна" build first.
            if (!installPresent || wasInterrupted)
            {
                // Reaching here means the executable is missing. IsLaunching is cleared before the
                // download starts, so it is false for the whole download.
                IsLaunching = false;
                IsGameInstalled = false;
                GameVersion = "НЕ ВСТАНОВЛЕНО";
                if (wasInterrupted)
                {
                    SetStatus(GameStatusKind.Warning, "ЗАВАНТАЖЕННЯ ПЕРЕРВАНО", "Можна продовжити з місця зупинки");
                }
                else
                {
                    SetIdleStatus();
                }
                // Always installs the standard build here, whatever ActiveBuild says, and asks for
                // a folder because reuseLocation is false.
                await DownloadGameAsync("standard");
                return;
            }

            // "Графіка+" is retired: switch to the standard build instead of launching it.
            if (ShouldRetireGraphics(gameInstalled: true, settings.ActiveBuild))
            {
                IsLaunching = false;
                // Declining leaves the build unchanged and restores the idle card, so the next
                // Play shows the warning again.
                if (!await ShowGraphicsRetiredWarningAsync())
                {
                    SetIdleStatus();
                    return;
                }
                // The switch runs through DownloadGameAsync in the current folder and does not
                // launch afterwards; the user presses Play again once it finishes.
                await SwitchBuildAsync("standard");
                return;
            }

            // SA:MP client caps the install path at 100 chars. Tell the user explicitly
            // rather than letting the launch fail.
            if (settings.GamePath.Length >= 100)
            {
                // Example: a 100-character path is rejected and shown as "100/100", while a
                // 99-character path passes.
                SetStatus(GameStatusKind.Error, "ШЛЯХ ЗАНАДТО ДОВГИЙ", $"{settings.GamePath.Length}/100 — перемістіть гру в C:\\Games\\SAMP");
                _logger.LogWarning("Game path too long: {Length} chars - {Path}", settings.GamePath.Length, settings.GamePath);
                _snackbarService.Show("Помилка запуску", $"GTA San Andreas не підтримує довгі шляхи ({settings.GamePath.Length}/100). Перемістіть гру в C:\\Games\\SAMP", ControlAppearance.Danger, null, TimeSpan.FromSeconds(8));
                return;
            }

            SetStatus(GameStatusKind.Loading, "ПЕРЕВІРКА ОНОВЛЕНЬ", "Зачекайте…");
            // Update-check runs before launch, while IsLaunching still blocks a second Play.
            var needsUpdate = await CheckForUpdatesAsync();
            // Also true when there is no local manifest. A failed check returns false, so the
            // launch goes ahead without the server.
            if (needsUpdate)
            {
                SetStatus(GameStatusKind.Loading, "ЗНАЙДЕНО ОНОВЛЕННЯ", "Починаємо завантаження…");
                IsLaunching = false;
                // Updates the active build in the existing folder. The game is not launched after
                // the update, so Play has to be pressed again.
                await DownloadGameAsync(_settingsService.Settings.ActiveBuild, reuseLocation: true);
                return;
            }

            // If the server is password-protected, ask the user now instead of letting
            // the SA:MP client pop its own dialog mid-launch.
            string? enteredPassword = null;
            // Reflects the most recent poll, so it is false until the first poll result arrives.
            if (_serverHasPassword)
            {
                enteredPassword = _passwordPromptService.Prompt();
                // Null from the prompt means the user cancelled; any other value is passed on as
                // the password.
                if (enteredPassword is null)
                {
                    SetStatus(GameStatusKind.Cancelled, "ЗАПУСК СКАСОВАНО", "Можна спробувати знову");
                    return;
                }
            }

            // Files belonging to switched-off components (see ComponentPolicy) are
            // deleted from disk before a launch.
            var localForPrune = await _manifestService.GetLocalManifestAsync(settings.ActiveBuild);
            // Pruning uses the local manifest of the active build; when there is none, nothing is
            // removed.
            if (localForPrune is not null)
            {
                await RemoveInactiveComponentFilesAsync(localForPrune, settings.GamePath);
            }

            SetStatus(GameStatusKind.Loading, "ЗАПУСК ГРИ", "Підготовка процесу GTA SA…");
            // The port comes from AppConfig and the host is fixed in code; Password stays null
            // when the server has none.
            var launchOptions = new GameLaunchOptions
            {
                NickName = Nickname,
                ServerIp = "samp.game-server.example",
                ServerPort = AppConfig.ServerPort,
                GamePath = settings.GamePath,
                Password = enteredPassword
            };

            // Loops only when the security-block dialog asks for a retry; every other outcome,
            // success included, runs once.
            var retryLaunch = true;
            while (retryLaunch)
            {
                retryLaunch = false;
                var result = await _gameLauncher.LaunchGameAsync(launchOptions);
                if (!result.Success)
                {
                    switch (result.Reason)
                    {
                        case LaunchFailureReason.EasyAntiCheatTampered:
                        case LaunchFailureReason.SuspectedAntiCheatBlock:
                            // The launch was blocked (antivirus or anti-cheat).
                            _logger.LogWarning("Game launch blocked ({Reason}): {Error}", result.Reason, result.ErrorMessage);
                            var blockChoice = await ShowSecurityBlockDialogAsync(SecurityBlockOperation.Launch);
                            if (blockChoice.Retry)
                            {
                                retryLaunch = true;
                                // break leaves the switch, not the while loop; with retryLaunch
                                // true, the loop calls LaunchGameAsync again.
                                break;
                            }
                            SetStatus(GameStatusKind.Warning, "ЗАПУСК ЗАБЛОКОВАНО", "Антивірус блокує гру — див. інструкцію у вікні");
                            break;

                        case LaunchFailureReason.ElevationRequired:
                            // The game needs rights this non-admin launcher doesn't have.
                            _logger.LogWarning("Game launch needs elevation: {Error}", result.ErrorMessage);
                            // When AlwaysRunAsAdmin is already saved, no dialog is shown: the
                            // launcher restarts itself elevated and this instance shuts down.
                            if (_settingsService.Settings.AlwaysRunAsAdmin)
                            {
                                // User opted in earlier - relaunch this whole process elevated;
                                // fall through to the guidance if that fails.
                                if (TryRelaunchAsAdmin())
                                {
                                    // Shutdown runs only after the elevated process has started.
                                    // The return skips the status update, and finally still clears
                                    // IsLaunching.
                                    Application.Current.Shutdown();
                                    return;
                                }
                                SetStatus(GameStatusKind.Warning, "ПОТРІБНІ ПРАВА АДМІНА", "Гра потребує прав адміністратора — див. інструкцію у вікні");
                            }
                            else
                            {
                                var elevationChoice = await ShowSecurityBlockDialogAsync(SecurityBlockOperation.Elevation);
                                if (elevationChoice.Retry)
                                {
                                    if (elevationChoice.AlwaysAdmin)
                                    {
                                        // The opt-in is saved before relaunching, so a later
                                        // launch that needs admin rights takes the branch above
                                        // without asking.
                                        _settingsService.Settings.AlwaysRunAsAdmin = true;
                                        await _settingsService.SaveAsync();
                                    }
                                    if (TryRelaunchAsAdmin())
                                    {
                                        Application.Current.Shutdown();
                                        return;
                                    }
                                }
                                // Reached when the user declined, or chose retry but the elevated
                                // start failed.
                                SetStatus(GameStatusKind.Warning, "ПОТРІБНІ ПРАВА АДМІНА", "Гра потребує прав адміністратора — див. інструкцію у вікні");
                            }
                            break;

                        default:
                            // Any other failure reason shows the launcher's own message, with a
                            // generic fallback when it is null.
                            SetStatus(GameStatusKind.Error, "ПОМИЛКА ЗАПУСКУ", result.ErrorMessage ?? "Невідома помилка");
                            _logger.LogError("Failed to launch game: {Error}", result.ErrorMessage);
                            break;
                    }
                }
                else
                {
                    SetStatus(GameStatusKind.Launched, "ГРА ЗАПУЩЕНА", "Приємної гри! Лаунчер можна мінімізувати", "АКТИВНО", badgeHasDot: true);
                    _logger.LogInformation("Game launched with PID {ProcessId}", result.ProcessId);
                    _telemetry.Track("server_connected", new { ip = "samp.game-server.example" });
                    // The process is watched only when the launcher returned an id; without one,
                    // the card stays on the launched state until something else refreshes it.
                    if (result.ProcessId is int pid)
                    {
                        _ = MonitorGameProcessAsync(pid);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception thrown along the way shows its raw message on the error card.
            SetStatus(GameStatusKind.Error, "ПОМИЛКА ЗАПУСКУ", ex.Message);
            _logger.LogError(ex, "Exception launching game");
        }
        finally
        {
            IsLaunching = false;
        }
    }

    /// <summary>
    /// Waits off the UI thread for the launched game to exit, then re-runs CheckGameStatusAsync so
    /// the card leaves the launched state.
    /// </summary>
    private async Task MonitorGameProcessAsync(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id; that case is
            // handled below.
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            await process.WaitForExitAsync().ConfigureAwait(false);
            _logger.LogInformation("Game process {Pid} exited", pid);
        }
        catch (ArgumentException)
        {
            // Already gone between detection and the first wait - fall through to refresh.
            _logger.LogInformation("Game process {Pid} was already gone", pid);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed while monitoring game process {Pid}", pid);
        }

        // Started through the dispatcher because CheckGameStatusAsync sets bound properties; the
        // awaited task covers only starting the check, not its completion.
        await RunOnUiThreadAsync(() => _ = CheckGameStatusAsync()).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the active build's local manifest with the server's. A missing local manifest, a
    /// different Version or a different BuildNumber each means an update is needed. Example: local
    /// v1.2 build 40 against server v1.2 build 41 returns true.
    /// </summary>
    private async Task<bool> CheckForUpdatesAsync()
    {
        try
        {
            var activeBuild = _settingsService.Settings.ActiveBuild;
            var localManifest = await _manifestService.GetLocalManifestAsync(activeBuild);

            if (localManifest is null)
            {
                _logger.LogInformation("No local manifest - update required");
                return true;
            }

            var serverManifest = await _manifestService.GetLatestManifestAsync(activeBuild);

            if (serverManifest.Version != localManifest.Version)
            {
                _logger.LogInformation("Update available: {LocalVersion} -> {ServerVersion}", localManifest.Version, serverManifest.Version);
                return true;
            }

            if (serverManifest.BuildNumber != localManifest.BuildNumber)
            {
                _logger.LogInformation("Build mismatch: Local {LocalBuild} != Server {ServerBuild} (Syncing...)", localManifest.BuildNumber, serverManifest.BuildNumber);
                return true;
            }

            _logger.LogInformation("Game is up to date (v{Version} build {Build})", localManifest.Version, localManifest.BuildNumber);
            return false;
        }
        catch (Exception ex)
        {
            // Network or manifest errors fall back to false, so an unreachable server does not
            // stop a launch.
            _logger.LogWarning(ex, "Could not check for updates, assuming up to date");
            return false;
        }
    }

    internal async Task<string?> EnsureInstallLocationChosenAsync()
    {
        // Asks for a folder every time it is called. The choice is saved as GamePath before
        // returning; null means the picker was cancelled and nothing was saved.
        var chosenPath = await _installLocationService.SelectAsync();
        if (chosenPath is null)
        {
            return null; // user cancelled the folder picker -> abort the install
        }

        _settingsService.Settings.GamePath = chosenPath;
        await _settingsService.SaveAsync();
        return chosenPath;
    }

    internal async Task<GameManifest?> CapturePreviousManifestAndSaveNewAsync(
        string buildSlug,
        GameManifest serverManifest,
        CancellationToken ct = default)
    {
        // Reads the previous local manifest before overwriting it with the server one. If it were
        // read afterwards, the orphan cleanup would compare the new manifest with itself.
        var previous = await _manifestService.GetLocalManifestAsync(buildSlug, ct);
        // From here on, the local manifest names the new version while files are still
        // downloading; the pending marker written by the caller is what flags that state.
        await _manifestService.SaveLocalManifestAsync(serverManifest, buildSlug, ct);
        return previous;
    }

    /// <summary>
    /// One pipeline for installs, updates, switches and reruns after a block: choose a folder,
    /// fetch the manifest, check disk space, queue files, swap in the new local manifest, download,
    /// confirm the files exist, remove orphans and disabled components, record the build, then
    /// clear the marker. A null buildSlug is passed on to the manifest service, and
    /// RecordInstalledBuildAsync then changes nothing.
    /// </summary>
    private async Task DownloadGameAsync(string? buildSlug = null, bool reuseLocation = false)
    {
        // Returns silently while another download-type operation holds IsDownloading.
        if (IsDownloading)
        {
            return;
        }

        // Replaced on every call; the finally block disposes it and sets the field back to null,
        // even after an early return.
        _downloadCts = new CancellationTokenSource();
        var downloadToken = _downloadCts.Token;
        // Set only by the access-denied catch, and read in finally after IsDownloading has been
        // cleared.
        var retryAfterBlock = false;
        try
        {
            // The install directory is chosen on every download unless the current
            // one is explicitly reused.
            string? gamePath;
            // reuseLocation with an empty or whitespace GamePath still opens the folder picker.
            if (reuseLocation && !string.IsNullOrWhiteSpace(_settingsService.Settings.GamePath))
            {
                gamePath = _settingsService.Settings.GamePath;
            }
            else
            {
                gamePath = await EnsureInstallLocationChosenAsync();
            }
            if (gamePath is null)
            {
                SetStatus(GameStatusKind.Cancelled, "ВСТАНОВЛЕННЯ СКАСОВАНО", "Можна повторити, коли будете готові");
                return;
            }

            // Set only after a folder is chosen, so IsDownloading stays false when the picker is
            // cancelled.
            IsDownloading = true;
            DownloadProgress = 0;
            DownloadHeaderMessage = "Завантажуємо файли гри...";
            SetStatus(GameStatusKind.Loading, "ОТРИМАННЯ ІНФОРМАЦІЇ", "Завантажуємо маніфест оновлення…");

            GameManifest serverManifest;
            try
            {
                // Each kind of failure ends the download with its own card; the finally block
                // still runs and refreshes the status.
                serverManifest = await _manifestService.GetLatestManifestAsync(buildSlug);
            }
            catch (NameResolutionException)
            {
                SetStatus(GameStatusKind.Error, "ПРОБЛЕМА З DNS / ІНТЕРНЕТОМ", "Не вдалося визначити адресу сервера. Перевірте підключення до інтернету.");
                return;
            }
            catch (ServerUnavailableException)
            {
                SetStatus(GameStatusKind.Error, "СЕРВІС ТИМЧАСОВО НЕДОСТУПНИЙ", "Сервер тимчасово недоступний. Спробуйте трохи пізніше.");
                return;
            }
            catch
            {
                SetStatus(GameStatusKind.Error, "СТАЛАСЯ ПОМИЛКА", "Не вдалося отримати список файлів");
                return;
            }

            // Pre-flight disk-space check against the manifest's download size,
            // with a 100 MB buffer on top.
            var drive = new DriveInfo(Path.GetPathRoot(gamePath)!);
            // Example: a 2,000 MB manifest needs 2,100 MB free on the folder's drive. The whole
            // TotalDownloadSize is checked, even when most files are already on disk and only a
            // few will be queued.
            var requiredBytes = serverManifest.TotalDownloadSize + (100L * 1024 * 1024);
            if (drive.AvailableFreeSpace < requiredBytes)
            {
                // Bytes are divided by 1024 twice to get megabytes and rounded to whole numbers in
                // the messages.
                var requiredMb = requiredBytes / 1024.0 / 1024.0;
                var availableMb = drive.AvailableFreeSpace / 1024.0 / 1024.0;
                SetStatus(GameStatusKind.Error, "НЕДОСТАТНЬО МІСЦЯ", $"Потрібно {requiredMb:F0} MB, є {availableMb:F0} MB");
                _snackbarService.Show(
                    "Недостатньо місця на диску",
                    $"Потрібно {requiredMb:F0} MB, а на диску лише {availableMb:F0} MB вільно.",
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(6));
                return;
            }

            // The queue is built from the filtered manifest, so files of disabled components are
            // not downloaded; the manifest service decides which entries are needed from what is
            // on disk.
            var filesToDownload = await _manifestService.GetDownloadQueueAsync(EffectiveManifest(serverManifest), gamePath);

            // Nothing to download: disabled-component files are still removed and the manifest and
            // build record are updated, without writing or clearing the pending marker.
            if (filesToDownload.Count == 0)
            {
                // Already installed - just refresh local manifest
                await RemoveInactiveComponentFilesAsync(serverManifest, gamePath);
                await _manifestService.SaveLocalManifestAsync(serverManifest, buildSlug);
                await RecordInstalledBuildAsync(buildSlug, serverManifest);
                await CheckGameStatusAsync();
                return;
            }

            // Returns the manifest that was local before this download, for the orphan cleanup
            // below, or null if there was none.
            var previousManifest = await CapturePreviousManifestAndSaveNewAsync(buildSlug, serverManifest);

            // Mark a download as in progress so a future game launch can detect an interrupted
            // install and offer "Restore Missing Files". Cleared only on success.
            MarkDownloadStart(gamePath);
            // When buildSlug is null, the event names the active build instead.
            _telemetry.Track("download_started", new { build = buildSlug ?? _settingsService.Settings.ActiveBuild });

            // Aggregate progress across all files: speed/ETA tick at a steady 200 ms regardless
            // of how quickly any individual file finishes, and the progress bar reflects total
            // bytes done/target instead of "current file % of this file".
            await RunAggregateDownloadAsync(filesToDownload, gamePath, downloadToken).ConfigureAwait(true);

            // Post-download review, with the same rule as CheckGameStatusAsync.
            var missingFile = await Task.Run(() => FindFirstMissingFile(EffectiveManifest(serverManifest), gamePath), downloadToken);
            // A file that vanished right after being written is treated as an access block. The
            // catch below recognises this exception, shows the security dialog and can retry.
            if (missingFile is not null)
            {
                _logger.LogWarning("File missing right after a successful download (antivirus deletion?): {File}", missingFile);
                throw new GameFileAccessDeniedException(
                    "Антивірус видалив файл гри одразу після завантаження: " + missingFile);
            }

            // Removing files an updated manifest no longer lists happens here,
            // at commit time. The user's own files stay (saves, config, screenshots).
            SetStatus(GameStatusKind.Loading, "ОЧИЩЕННЯ ФАЙЛІВ", "Прибираємо застарілі файли…");
            // previousManifest was read before the new one was saved, so the cleanup compares the
            // old file list with the new one.
            var deleted = await _manifestService.CleanupOrphanFilesAsync(previousManifest, serverManifest, gamePath);
            if (deleted.Count > 0)
            {
                _logger.LogInformation("Deleted {Count} orphan files", deleted.Count);
            }
            await RemoveInactiveComponentFilesAsync(serverManifest, gamePath);
            await _manifestService.SaveLocalManifestAsync(serverManifest, buildSlug);

            // Only here does ActiveBuild change, and SwitchBuildAsync checks that to tell a
            // finished switch from a failed one.
            await RecordInstalledBuildAsync(buildSlug, serverManifest);

            // The marker is cleared only here, after every earlier step succeeded; any exception
            // above leaves it in place.
            MarkDownloadComplete(gamePath);
            _telemetry.Track("download_completed", new { build = buildSlug ?? _settingsService.Settings.ActiveBuild, size_bytes = serverManifest.TotalDownloadSize });
            DownloadProgress = 100;
            DownloadSpeedWithEta = "";
            DownloadProgressLabel = "";
            await CheckGameStatusAsync();
        }
        catch (OperationCanceledException)
        {
            // Marker stays so the next launch detects a broken install and offers Restore.
            SetStatus(GameStatusKind.Cancelled, "ЗАВАНТАЖЕННЯ СКАСОВАНО", "Можна повторити, коли будете готові");
            _logger.LogInformation("Download cancelled by user");
        }
        catch (Exception ex) when (IsAccessDeniedException(ex))
        {
            // Covers denials from any stage, including the missing-file check after download; the
            // dialog's second value, always run as admin, is ignored here.
            _logger.LogWarning(ex, "Download blocked by antivirus/permissions");
            (retryAfterBlock, _) = await ShowSecurityBlockDialogAsync(SecurityBlockOperation.Download);
            if (!retryAfterBlock)
            {
                SetStatus(GameStatusKind.Warning, "ЗАВАНТАЖЕННЯ ЗАБЛОКОВАНО", "Антивірус блокує файли гри — див. інструкцію у вікні");
            }
        }
        catch (Exception ex)
        {
            // Other failures, including a file whose retries ran out, show the exception message;
            // this error card survives the status refresh in finally.
            SetStatus(GameStatusKind.Error, "СТАЛАСЯ ПОМИЛКА", ex.Message);
            _logger.LogError(ex, "Download failed");
        }
        finally
        {
            // These resets run on every exit, including the early returns for a cancelled picker,
            // manifest errors and low disk space.
            IsDownloading = false;
            IsPaused = false;
            DownloadSpeed = "";
            DownloadSpeedWithEta = "";
            DownloadProgressLabel = "";
            _downloadCts?.Dispose();
            _downloadCts = null;
            // Runs after every outcome, including errors and cancellation, and sets the status
            // again from what is on disk. An error set above is shown again afterwards, so the
            // user still sees why the download failed.
            var error = StatusKind == GameStatusKind.Error ? (StatusMessage, StatusSubtitle) : default;
            await CheckGameStatusAsync();
            // Puts back an error card saved just before the refresh. A default tuple has a null
            // StatusMessage, so nothing is restored after success, cancellation or a block, and
            // the refreshed card replaces those.
            if (error.StatusMessage is not null) SetStatus(GameStatusKind.Error, error.StatusMessage, error.StatusSubtitle);

            // Deferred until IsDownloading is false, so the retry isn't stopped by
            // the re-entry guard at the top of DownloadGameAsync.
            if (retryAfterBlock)
            {
                // Queued at Background priority so it runs after this call has fully returned.
                // Reuses the folder because the user already chose it. A blocked switch is retried
                // as a switch, so the previous build's own files are still removed.
                var isSwitch = buildSlug is not null && buildSlug != _settingsService.Settings.ActiveBuild;
                // The retried slug counts as a switch when it differs from ActiveBuild, which a
                // failed download leaves unchanged. A blocked switch from "standard" to another
                // slug reruns SwitchBuildAsync, while a blocked reinstall of the active build
                // reruns a plain download in the saved folder. The task is discarded, so errors
                // are handled only inside the called method.
                Application.Current?.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => _ = isSwitch ? SwitchBuildAsync(buildSlug!) : DownloadGameAsync(buildSlug, reuseLocation: true)));
            }
        }
    }

    /// <summary>
    /// Makes the slug active and stores the manifest version under it in InstalledBuilds, replacing
    /// any earlier entry for that slug; a null slug leaves the settings untouched.
    /// </summary>
    private async Task RecordInstalledBuildAsync(string? buildSlug, GameManifest serverManifest)
    {
        if (buildSlug is null)
        {
            return;
        }

        _settingsService.Settings.ActiveBuild = buildSlug;
        _settingsService.Settings.InstalledBuilds[buildSlug] = serverManifest.Version;
        await _settingsService.SaveAsync();
    }

    /// <summary>
    /// Switches the installed game to another build through the download flow, so a switch shows
    /// the same progress, pause, cancel, disk-space check and antivirus guidance as an install.
    /// Once the new build is recorded as active, the files only the previous build listed are
    /// removed; a failed or cancelled switch leaves ActiveBuild as it was.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSwitchBuild))]
    private async Task SwitchBuildAsync(string buildSlug)
    {
        // Read before the download, because DownloadGameAsync overwrites ActiveBuild on success;
        // the previous manifest comes from the old slug's local store.
        var previousSlug = _settingsService.Settings.ActiveBuild;
        var previousManifest = await _manifestService.GetLocalManifestAsync(previousSlug);

        await DownloadGameAsync(buildSlug, reuseLocation: true);

        // If ActiveBuild still differs, the download failed, was cancelled or was blocked. A
        // blocked switch that is being retried also returns here, and the retried SwitchBuildAsync
        // does the cleanup. The method also returns when the old build had no local manifest to
        // compare against.
        if (_settingsService.Settings.ActiveBuild != buildSlug || previousManifest is null)
        {
            return;
        }

        var newManifest = await _manifestService.GetLocalManifestAsync(buildSlug);
        if (newManifest is null)
        {
            return;
        }

        try
        {
            // Deletes files listed by the previous build but not by the new one. A failure is only
            // logged, and the extra files stay on disk.
            var removed = await _manifestService.CleanupOrphanFilesAsync(previousManifest, newManifest, _settingsService.Settings.GamePath);
            _logger.LogInformation("Switched build {From} -> {To}; removed {Count} file(s) of the previous build", previousSlug, buildSlug, removed.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove the previous build's files after switching to {Build}", buildSlug);
        }
    }

    /// <summary>
    /// False while a download runs, for a slug BuildsConfig doesn't list and for the active build,
    /// so the confirmation is never shown for a switch that cannot run.
    /// </summary>
    private bool CanSwitchBuild(string? buildSlug) =>
        !IsDownloading
        && buildSlug is not null
        && BuildsConfig.Slugs.Contains(buildSlug)
        && buildSlug != _settingsService.Settings.ActiveBuild;

    /// <summary>
    /// The marker sits at the root of the game folder, so each folder tracks its own unfinished
    /// download.
    /// </summary>
    private static string GetDownloadPendingMarkerPath(string gamePath) =>
        Path.Combine(gamePath, DownloadPendingMarkerName);

    /// <summary>
    /// Only existence is tested; the timestamp inside is never read here.
    /// </summary>
    private static bool IsDownloadInterrupted(string gamePath) =>
        File.Exists(GetDownloadPendingMarkerPath(gamePath));

    /// <summary>
    /// Creates the folder first, since a fresh install may point at a directory that does not exist
    /// yet. A failure is only logged, and the download goes on without interruption tracking.
    /// </summary>
    private void MarkDownloadStart(string gamePath)
    {
        try
        {
            Directory.CreateDirectory(gamePath);
            // The content is a round-trip ISO 8601 UTC timestamp.
            File.WriteAllText(GetDownloadPendingMarkerPath(gamePath), DateTime.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не вдалося записати маркер незавершеного завантаження");
        }
    }

    /// <summary>
    /// Deletes the marker if it is present. If deleting fails, the failure is logged, and the next
    /// status check still reports an interrupted install.
    /// </summary>
    private void MarkDownloadComplete(string gamePath)
    {
        try
        {
            var path = GetDownloadPendingMarkerPath(gamePath);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не вдалося видалити маркер незавершеного завантаження");
        }
    }

    /// <summary>
    /// Returns the slug chosen in the version picker, or null when the dialog closes without
    /// confirming or there is no Application.
    /// </summary>
    private async Task<string?> ShowBuildSelectionAsync()
    {
        // Build sizes are prefetched before the picker opens so it shows them right away.
        await _buildSizeCatalog.PrefetchAsync().ConfigureAwait(false);
        // Taken after the prefetch, so the picker receives the sizes known at that moment.
        var sizeBySlug = _buildSizeCatalog.Snapshot();

        string? result = null;
        await RunOnUiThreadAsync(() =>
        {
            var mainWindow = App.Services.GetService<MainWindow>();
            // Created inside the dispatcher call, because WPF windows must be created on the UI
            // thread.
            var dialog = new VersionSelectionWindow(sizeBySlug);
            if (mainWindow is not null)
            {
                dialog.Owner = mainWindow;
                mainWindow.SetModalBlur(true);
            }

            try
            {
                var dialogResult = dialog.ShowDialog();
                // ShowDialog returns a nullable bool; only an explicit true counts as
                // confirmation.
                if (dialogResult == true)
                {
                    result = dialog.SelectedBuildSlug;
                }
            }
            finally
            {
                mainWindow?.SetModalBlur(false);
            }
        }).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Each attempt tries the storage provider's address and, after an ordinary failure, the API
    /// host, before it counts as one failed attempt. Cancellation and access denials escape at
    /// once. Other errors wait RetryDelays[attempt] and try again, and the fourth failure
    /// propagates to the caller.
    /// </summary>
    private async Task DownloadFileWithRetryAsync(
        FileManifestEntry file,
        string gamePath,
        IProgress<DownloadProgress> progress,
        CancellationToken ct = default)
    {
        var attempt = 0;
        while (attempt <= MaxFileRetries)
        {
            try
            {
                // Manifest paths come from a remote manifest —
                // refuse anything that would write outside the game folder.
                if (!PathSafety.IsInside(gamePath, file.Path))
                {
                    throw new InvalidOperationException(
                        $"Manifest entry resolves outside game path (download): '{file.Path}'");
                }

                // The relative manifest path is combined as it is; the check above rejects entries
                // that would resolve outside gamePath.
                var destPath = Path.Combine(gamePath, file.Path);
                // Content-addressed download location: the storage path is derived from the hash.
                var cdnUrl = await _storageProvider.GetDownloadUrlAsync(file.Hash);
                // Size and hash from the manifest entry are passed along so the download service
                // can check the written file.
                var outcome = await DownloadOnceAsync(cdnUrl, destPath, file, progress, ct);
                // A result flagged as security-blocked skips the fallback and goes straight to the
                // access-denied throw below.
                if (!outcome.Success && !outcome.SecurityBlocked)
                {
                    // The CDN can lag behind the API right after an upload - fall back to
                    // the API's own host before burning a retry attempt.
                    ct.ThrowIfCancellationRequested();
                    // The fallback address is built from the file hash in lower case, and the file
                    // is written to the same destination path.
                    var apiFallbackUri = new Uri("https://api-launcher.game-server.example/api/v1/files/" + file.Hash.ToLowerInvariant());
                    _logger.LogWarning("CDN download failed for {File} ({Err}); falling back to API host", file.Path, outcome.ErrorMessage);
                    outcome = await DownloadOnceAsync(apiFallbackUri, destPath, file, progress, ct);
                }

                if (outcome.Success)
                {
                    return;
                }

                // Checked again so that a cancellation which produced a failed result is rethrown
                // as cancellation instead of becoming a retry.
                ct.ThrowIfCancellationRequested();
                var msg = outcome.ErrorMessage ?? "невідома помилка";
                // Besides the explicit flag, error text containing "denied" or "Access to the
                // path", the wording of .NET access errors, counts as a block and is never
                // retried.
                if (outcome.SecurityBlocked ||
                    msg.Contains("denied", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Access to the path", StringComparison.OrdinalIgnoreCase))
                {
                    throw new GameFileAccessDeniedException(
                        "Доступ до файлу заблоковано (антивірус або права доступу): " + file.Path);
                }
                // This IOException is a retryable failure; the filter below catches it while
                // attempts remain.
                throw new IOException("Помилка завантаження: " + msg);
            }
            catch (OperationCanceledException)
            {
                // Never swallow an actual cancellation into a retry - cancelling
                // is an explicit user action, not a transient network error.
                throw;
            }
            catch (GameFileAccessDeniedException)
            {
                // Never retried - surfaces to the caller's IsAccessDeniedException catch,
                // which raises the guidance window.
                throw;
            }
            catch (Exception ex) when (attempt < MaxFileRetries)
            {
                // Example: after the first failure the attempt is 0 and the wait is 5 s, then 15
                // s, then 30 s. The token passed to Task.Delay lets a cancel end the wait early.
                var delay = RetryDelays[attempt];
                _logger.LogWarning(ex, "Помилка завантаження {File}, спроба {Attempt}/{Max}. Повтор через {Delay}s",
                    file.Path, attempt + 1, MaxFileRetries, delay.TotalSeconds);
                // Sets only the title; the rest of the card keeps what the download set.
                StatusMessage = $"ПОМИЛКА З'ЄДНАННЯ. ПОВТОР ЧЕРЕЗ {(int)delay.TotalSeconds} СЕК.…";
                await Task.Delay(delay, ct);
            }
            attempt++;
        }

        throw new IOException($"Не вдалося завантажити '{file.Path}' після {MaxFileRetries} спроб. Перевірте з'єднання з інтернетом.");
    }

    /// <summary>
    /// Turns every exception except cancellation into a failed DownloadResult, so the retry loop
    /// decides from the result whether to fall back, retry or treat the failure as a block.
    /// </summary>
    private async Task<DownloadResult> DownloadOnceAsync(Uri url, string destPath, FileManifestEntry file,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        try
        {
            return await _downloadService.DownloadFileAsync(url, destPath, file.Size, file.Hash, progress, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is an explicit user action, not a failure to swallow into
            // the generic DownloadResult.ErrorMessage fallback — let it propagate.
            throw;
        }
        catch (Exception ex)
        {
            // Only the message survives, and that is the text the access-error checks inspect.
            return new DownloadResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Downloads the list up to eight files at a time, each adding its byte progress to one shared
    /// counter. A dispatcher timer reads that counter every 200 ms and sets the progress, label,
    /// speed and ETA on the UI thread.
    /// </summary>
    private async Task RunAggregateDownloadAsync(
        IReadOnlyList<FileManifestEntry> files,
        string gamePath,
        CancellationToken ct)
    {
        // CompressedSize is used when present and Size otherwise. Example: files of 300 MB and 700
        // MB with no compressed size give a 1,000 MB target.
        var totalBytesTarget = files.Sum(f => f.CompressedSize ?? f.Size);
        var totalBytesDownloaded = 0L;
        var downloadStartUtc = DateTime.UtcNow;
        // Pause bookkeeping, so time spent paused is left out of the elapsed time fed to the speed
        // meter.
        var wasPaused = false;
        var pauseStartUtc = DateTime.MinValue;
        var pausedDurationTotal = TimeSpan.Zero;
        var speedMeter = new DownloadSpeedMeter(3, 4);

        // Runs on the UI thread on each timer tick and once more at the end; it reads the shared
        // counter and the service's pause flag.
        void UpdateUi()
        {
            var now = DateTime.UtcNow;
            var paused = _downloadService.IsPaused;

            // A pause is detected by comparing the service's flag with the previous tick. The
            // start time is stamped when the pause begins; on resume the gap is added to the
            // paused total and the speed meter is reset.
            if (paused && !wasPaused)
            {
                pauseStartUtc = now;
                wasPaused = true;
            }
            else if (!paused && wasPaused)
            {
                pausedDurationTotal += now - pauseStartUtc;
                wasPaused = false;
                speedMeter.Reset();
            }

            // Interlocked.Read pairs with the workers' Interlocked.Add, so the 64-bit total is
            // never read half-written.
            var bytesDone = Interlocked.Read(ref totalBytesDownloaded);
            // Example: 250 MB done of a 1,000 MB target gives 25 and the label "250 MB / 1000 MB
            // (25%)". An empty target shows 0 instead of dividing by zero.
            var percentOfTotal = totalBytesTarget > 0 ? bytesDone * 100.0 / totalBytesTarget : 0;
            DownloadProgress = percentOfTotal;

            var mbDone = bytesDone / 1024.0 / 1024.0;
            var mbTotal = totalBytesTarget / 1024.0 / 1024.0;
            DownloadProgressLabel = $"{mbDone:F0} MB / {mbTotal:F0} MB ({percentOfTotal:F0}%)";

            // While paused, the progress values still refresh, but speed and ETA keep their last
            // text.
            if (paused)
            {
                return;
            }

            // Example: 100 s since the start with 20 s spent paused feeds 80 s to the meter.
            var effectiveElapsedSeconds = (now - downloadStartUtc - pausedDurationTotal).TotalSeconds;
            speedMeter.Sample(effectiveElapsedSeconds, bytesDone);

            if (speedMeter.IsStalled)
            {
                DownloadSpeed = "Очікування мережі…";
                DownloadSpeedWithEta = "Очікування мережі…";
            }
            else if (speedMeter.SpeedBytesPerSecond > 0)
            {
                var speedMbS = speedMeter.SpeedBytesPerSecond / 1024.0 / 1024.0;
                DownloadSpeed = $"{speedMbS:F0} MB/s";

                // Example: 600 MB left at 10 MB/s gives 60 s, shown in minutes as "~1 хв"; at 20
                // MB/s it gives 30 s, shown in seconds. Remaining bytes are clamped at zero if the
                // counted bytes overshoot the target.
                var remainingBytes = Math.Max(0, totalBytesTarget - bytesDone);
                var remainingSeconds = remainingBytes / speedMeter.SpeedBytesPerSecond;
                var etaStr = remainingSeconds >= 60
                    ? $"~{(int)(remainingSeconds / 60)} хв залишилось"
                    : $"~{(int)remainingSeconds} сек залишилось";
                DownloadSpeedWithEta = $"{speedMbS:F0} MB/s · {etaStr}";
            }
        }

        // This constructor overload starts the timer at once on the application's dispatcher, so
        // ticks begin before the first file does. Background priority ranks the ticks below input
        // and rendering work.
        var uiTimer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(200),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => UpdateUi(),
            Application.Current.Dispatcher);

        try
        {
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = 8,
                CancellationToken = ct
            };

            // Runs eight files at a time on the cancellation token. Once a file throws, no further
            // files are started and the failure surfaces from this await.
            await Parallel.ForEachAsync(files, parallelOptions, async (file, innerCt) =>
            {
                var lastReportedBytes = 0L;
                // lastReportedBytes belongs to one file and survives its retries, so each report
                // adds only the growth since the previous one; a lower report subtracts the
                // difference.
                var fileProgress = new ImmediateProgress<DownloadProgress>(p =>
                {
                    var delta = p.BytesDownloaded - lastReportedBytes;
                    lastReportedBytes = p.BytesDownloaded;
                    if (delta != 0)
                    {
                        Interlocked.Add(ref totalBytesDownloaded, delta);
                    }
                });

                // ConfigureAwait(false) keeps each worker off the UI thread; only the timer
                // touches bound properties.
                await DownloadFileWithRetryAsync(file, gamePath, fileProgress, innerCt).ConfigureAwait(false);
            }).ConfigureAwait(true);
        }
        finally
        {
            // The timer is stopped and a final UpdateUi runs on every exit, so the bar shows the
            // real final byte count even after a cancellation or an error.
            uiTimer.Stop();
            await RunOnUiThreadAsync(UpdateUi);
        }
    }

    /// <summary>
    /// Repairs the active build in place. It uses the local manifest, or fetches and saves the
    /// server one if there is none, verifies file integrity, deletes files the manifest does not
    /// list, then downloads the damaged ones again. It shares IsDownloading and the cancellation
    /// source with DownloadGameAsync, so Cancel and the download guards work the same way.
    /// </summary>
    [RelayCommand]
    private async Task VerifyFilesAsync()
    {
        if (IsDownloading) return;

        _downloadCts = new CancellationTokenSource();
        var verifyToken = _downloadCts.Token;
        IsDownloading = true;
        SetStatus(GameStatusKind.Loading, "ПЕРЕВІРКА ФАЙЛІВ", "Аналізуємо цілісність встановлених файлів…");
        DownloadProgress = 0;
        var retryAfterBlock = false;

        try
        {
            var gamePath = _settingsService.Settings.GamePath;
            var activeBuild = _settingsService.Settings.ActiveBuild;
            var localManifest = await _manifestService.GetLocalManifestAsync(activeBuild);

            if (localManifest is null)
            {
                _logger.LogWarning("No local manifest for build '{Build}'; fetching server manifest for repair", activeBuild);
                DownloadHeaderMessage = "Отримання опису збірки...";
                try
                {
                    // The fetched manifest becomes the local manifest before any file is checked,
                    // so the repair targets the server's latest build.
                    localManifest = await _manifestService.GetLatestManifestAsync(activeBuild, verifyToken);
                    await _manifestService.SaveLocalManifestAsync(localManifest, activeBuild, verifyToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    SetStatus(GameStatusKind.Error, "МАНІФЕСТ НЕ ЗНАЙДЕНО",
                        "Не вдалося отримати опис збірки з сервера. Перевірте інтернет і спробуйте ще раз.");
                    _logger.LogError(ex, "Repair: server manifest fallback failed");
                    return;
                }
            }

            DownloadHeaderMessage = "Перевірка цілісності...";
            // Progress<T> is created here on the UI thread, so its callbacks are posted back to
            // it.
            var progress = new Progress<IntegrityProgress>(p => { DownloadProgress = p.PercentComplete; });
            var report = await _integrityService.VerifyIntegrityAsync(gamePath, EffectiveManifest(localManifest), progress, verifyToken);

            verifyToken.ThrowIfCancellationRequested();

            SetStatus(GameStatusKind.Loading, "ПОШУК ЗАЙВИХ ФАЙЛІВ", "Звіряємо вміст папки з маніфестом…");
            // Orphans are found against the filtered manifest, so a file of a disabled component
            // is not treated as expected.
            var orphanPaths = await _manifestService.FindOrphanFilesAsync(EffectiveManifest(localManifest), gamePath, verifyToken);
            var deleted = 0;
            foreach (var orphan in orphanPaths)
            {
                verifyToken.ThrowIfCancellationRequested();
                // Refuse anything that would delete outside the game folder.
                if (!PathSafety.IsInside(gamePath, orphan))
                {
                    // Throwing here stops the whole repair, which ends in the general error catch
                    // with this message.
                    throw new InvalidOperationException(
                        $"Manifest entry resolves outside game path (orphan): '{orphan}'");
                }

                // Manifest paths use forward slashes, which are converted to the platform
                // separator before combining.
                var fullPath = Path.Combine(gamePath, orphan.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                        deleted++;
                        _logger.LogInformation("Restore: deleted orphan file {Path}", orphan);
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is only logged and not counted, and the repair
                    // carries on.
                    _logger.LogWarning(ex, "Restore: failed to delete orphan file {Path}", orphan);
                }
            }

            // Mark interrupt so if the user cancels mid-repair the marker survives
            // and the next launch detects a broken install. After a full successful
            // repair we clear it back to consistent. Same pattern as the
            // main DownloadGameAsync flow.
            if (report.FilesToRepair.Count > 0)
            {
                SetStatus(GameStatusKind.Loading, "ВІДНОВЛЕННЯ ФАЙЛІВ", $"Перезавантажуємо {report.FilesToRepair.Count} файл(ів)…");
                DownloadHeaderMessage = "Відновлення файлів гри...";
                // Written only when there is something to download again, while the clear below
                // runs even when nothing was downloaded. That also removes a marker left by an
                // earlier interrupted install.
                MarkDownloadStart(gamePath);
                await RunAggregateDownloadAsync(report.FilesToRepair, gamePath, verifyToken).ConfigureAwait(true);
            }
            MarkDownloadComplete(gamePath);
            // A finished repair clears the recommendation, so the primary action can return to
            // play or download.
            IsRepairRecommended = false;
            var resultParts = new List<string>();
            if (report.FilesToRepair.Count > 0)
            {
                resultParts.Add($"ВІДНОВЛЕНО {report.FilesToRepair.Count}");
            }
            if (deleted > 0)
            {
                resultParts.Add($"ВИДАЛЕНО ЗАЙВИХ {deleted}");
            }
            if (resultParts.Count == 0)
            {
                SetStatus(GameStatusKind.Ready, "ВСІ ФАЙЛИ В ПОРЯДКУ", "Цілісність встановлених файлів підтверджена");
            }
            else
            {
                // Example: 3 repaired files and 2 deleted extras give "ВІДНОВЛЕНО 3, ВИДАЛЕНО
                // ЗАЙВИХ 2".
                SetStatus(GameStatusKind.Ready, "ВІДНОВЛЕННЯ ЗАВЕРШЕНО", string.Join(", ", resultParts));
            }
            DownloadProgress = 100;
        }
        catch (OperationCanceledException)
        {
            // The marker tells whether the cancellation came while files were downloading again
            // (written and not yet cleared) or earlier; a marker left by an earlier interrupted
            // install also counts.
            var wasInterrupted = IsDownloadInterrupted(_settingsService.Settings.GamePath);
            if (wasInterrupted)
            {
                SetStatus(GameStatusKind.Warning, "ВІДНОВЛЕННЯ ПЕРЕРВАНО", "Запустіть ще раз, щоб дозавантажити");
            }
            else
            {
                SetStatus(GameStatusKind.Cancelled, "ВІДНОВЛЕННЯ СКАСОВАНО", "Можна повторити, коли будете готові");
            }
            _logger.LogInformation("Verify/restore cancelled by user (interrupted mid-repair: {Interrupted})", wasInterrupted);
        }
        catch (Exception ex) when (IsAccessDeniedException(ex))
        {
            _logger.LogWarning(ex, "Repair blocked by antivirus/permissions");
            (retryAfterBlock, _) = await ShowSecurityBlockDialogAsync(SecurityBlockOperation.Download);
            if (!retryAfterBlock)
            {
                SetStatus(GameStatusKind.Warning, "ВІДНОВЛЕННЯ ЗАБЛОКОВАНО", "Антивірус блокує файли гри — див. інструкцію у вікні");
            }
        }
        catch (Exception ex)
        {
            SetStatus(GameStatusKind.Error, "СТАЛАСЯ ПОМИЛКА", ex.Message);
            _logger.LogError(ex, "Verification failed");
        }
        finally
        {
            // No status refresh runs here, unlike in DownloadGameAsync, so the card set in the try
            // or a catch stays on screen.
            IsDownloading = false;
            IsPaused = false;
            DownloadSpeed = "";
            _downloadCts?.Dispose();
            _downloadCts = null;

            // Deferred until IsDownloading is false, so the retry isn't stopped by
            // the `if (IsDownloading) return;` guard.
            if (retryAfterBlock)
            {
                // Reruns the whole verify, not just the blocked file, after the current call has
                // returned.
                Application.Current?.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => _ = VerifyFilesAsync()));
            }
        }
    }

    /// <summary>
    /// Saves the CEF setting, then makes the disk match it. Off removes the now-inactive files and
    /// refreshes the status. On downloads only those "cef" entries of the local manifest that the
    /// download queue reports as needed.
    /// </summary>
    [RelayCommand]
    private async Task ApplyCefToggleAsync(bool enable)
    {
        // Ignore the toggle while a download or another toggle is running.
        if (IsDownloading || _cefToggleInFlight)
        {
            return;
        }

        _cefToggleInFlight = true;
        try
        {
            // Saved before the install check, so the choice persists even when the game is not
            // installed.
            _settingsService.Settings.CefEnabled = enable;
            await _settingsService.SaveAsync();

            var gamePath = _settingsService.Settings.GamePath;
            // Uses the current IsGameInstalled flag, not the disk; while it is false only the
            // setting changes.
            if (!IsGameInstalled)
            {
                return;
            }

            var localManifest = await _manifestService.GetLocalManifestAsync(_settingsService.Settings.ActiveBuild);
            if (localManifest is null)
            {
                // No local manifest yet → the next launch/install syncs the
                // component set by itself.
                return;
            }

            // Off: drop the CEF files now. On: download them right away.
            if (!enable)
            {
                await RemoveInactiveComponentFilesAsync(localManifest, gamePath);
                await CheckGameStatusAsync();
                return;
            }

            // Matches the component name with case ignored, then builds a manifest copy that holds
            // only those entries for the queue.
            var cefComponent = localManifest.Files
                .Where(f => string.Equals(f.Component, "cef", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When the build's manifest has no "cef" entries, there is nothing to download.
            if (cefComponent.Count == 0)
            {
                return;
            }
            var toDownload = await _manifestService.GetDownloadQueueAsync(localManifest with { Files = cefComponent }, gamePath);
            if (toDownload.Count == 0)
            {
                await CheckGameStatusAsync();
                return;
            }

            // Takes the shared cancellation source and IsDownloading like the other downloads, so
            // CancelDownload and the download guards cover this one too.
            _downloadCts = new CancellationTokenSource();
            IsDownloading = true;
            DownloadHeaderMessage = "Вмикаємо CEF...";
            SetStatus(GameStatusKind.Loading, "ВМИКАЄМО CEF", "Завантажуємо файл плагіна…");
            try
            {
                MarkDownloadStart(gamePath);
                await RunAggregateDownloadAsync(toDownload, gamePath, _downloadCts.Token).ConfigureAwait(true);
                MarkDownloadComplete(gamePath);
                await CheckGameStatusAsync();
            }
            catch (OperationCanceledException)
            {
                SetStatus(GameStatusKind.Cancelled, "СКАСОВАНО", "Можна повторити пізніше");
            }
            catch (Exception ex)
            {
                SetStatus(GameStatusKind.Error, "НЕ ВДАЛОСЯ УВІМКНУТИ CEF", ex.Message);
                _logger.LogError(ex, "CEF enable download failed");
            }
            finally
            {
                // Clears the flag and the shared token on every exit from the download part.
                IsDownloading = false;
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }
        finally
        {
            _cefToggleInFlight = false;
        }
    }

    /// <summary>
    /// Toggles from the download service's own IsPaused, not from the view model's flag. Only the
    /// title and header change here; the progress timer notices the pause and freezes speed and
    /// ETA.
    /// </summary>
    [RelayCommand]
    private void PauseDownload()
    {
        if (_downloadService.IsPaused)
        {
            _downloadService.Resume();
            IsPaused = false;
            StatusMessage = "ЗАВАНТАЖЕННЯ ПРОДОВЖЕНО";
            DownloadHeaderMessage = "Завантажуємо файли гри...";
        }
        else
        {
            _downloadService.Pause();
            IsPaused = true;
            StatusMessage = "ЗАВАНТАЖЕННЯ ПРИЗУПИНЕНО";
            DownloadHeaderMessage = "Завантаження призупинено";
        }
    }

    /// <summary>
    /// Cancels whichever operation holds the shared token, and with none running it only changes
    /// the texts. The cancellation surfaces as OperationCanceledException inside that operation,
    /// which sets its own card.
    /// </summary>
    [RelayCommand]
    private void CancelDownload()
    {
        // Resume first so a paused download observes the cancellation.
        if (_downloadService.IsPaused)
        {
            _downloadService.Resume();
        }
        IsPaused = false;
        _downloadCts?.Cancel();
        StatusMessage = "СКАСУВАННЯ ЗАВАНТАЖЕННЯ...";
        DownloadHeaderMessage = "Скасування завантаження...";
    }

    [RelayCommand]
    private async Task RepairGameAsync()
    {
        // a repair already in flight would re-enter and start over
        if (IsDownloading) return;
        // VerifyFilesAsync repeats the same guard, so both checks refer to the same shared flag.
        await VerifyFilesAsync();
    }

    /// <summary>
    /// Compared by reference, and every real change re-queries OpenNewsDetailCommand, so the detail
    /// button is enabled only while a slide exists.
    /// </summary>
    public NewsItem? ActiveSlide
    {
        get => _activeSlide;
        private set
        {
            if (ReferenceEquals(_activeSlide, value)) return;
            _activeSlide = value;
            OnPropertyChanged();
            OpenNewsDetailCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Setting the index also moves ActiveSlide to that entry; an empty collection gives a null
    /// slide.
    /// </summary>
    public int ActiveSlideIndex
    {
        get => _activeSlideIndex;
        private set
        {
            if (_activeSlideIndex == value) return;
            _activeSlideIndex = value;
            OnPropertyChanged();
            ActiveSlide = NewsSlides.Count == 0 ? null : NewsSlides[_activeSlideIndex];
        }
    }

    [RelayCommand]
    private void NextNews()
    {
        if (NewsSlides.Count == 0) return;
        // Example: with 5 slides, index 4 wraps to 0.
        ActiveSlideIndex = (ActiveSlideIndex + 1) % NewsSlides.Count;
    }

    [RelayCommand]
    private void PrevNews()
    {
        if (NewsSlides.Count == 0) return;
        // Adding Count before the remainder keeps the result non-negative: with 5 slides, index 0
        // goes to 4.
        ActiveSlideIndex = (ActiveSlideIndex - 1 + NewsSlides.Count) % NewsSlides.Count;
    }

    /// <summary>
    /// Sends the telemetry event, then shows the detail window modally with the main window blurred
    /// until it closes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenNewsDetail))]
    private void OpenNewsDetail()
    {
        if (ActiveSlide is null) return;
        _telemetry.Track("news_opened", new { id = ActiveSlide.Id });
        var mainWindow = App.Services.GetService<MainWindow>();
        var dialog = new NewsDetailWindow(ActiveSlide);
        if (mainWindow is not null)
        {
            dialog.Owner = mainWindow;
            mainWindow.SetModalBlur(true);
        }
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            mainWindow?.SetModalBlur(false);
        }
    }

    private bool CanOpenNewsDetail() => ActiveSlide is not null;

    // Reuse a service's cached result when one is already published; otherwise
    // fetch it now.
    private void AdoptOrFetch()
    {
        // A cached result is applied synchronously; otherwise the fetch runs without being awaited
        // and applies its result later.
        var existingNews = _newsService.LastResult;
        if (existingNews is not null) ApplyNews(existingNews);
        else _ = RefreshNewsAsync();

        var existingInfo = _infoBlockService.LastResult;
        if (existingInfo is not null) ApplyInfo(existingInfo);
        else _ = RefreshInfoAsync();
    }

    private async Task RefreshNewsAsync()
    {
        // CancellationToken.None means the fetch cannot be cancelled; the result goes through the
        // dispatcher because the await may resume on another thread.
        var items = await _newsService.FetchAsync(CancellationToken.None);
        RunOnUiThread(() => ApplyNews(items));
    }

    private async Task RefreshInfoAsync()
    {
        var cards = await _infoBlockService.FetchAsync(CancellationToken.None);
        RunOnUiThread(() => ApplyInfo(cards));
    }

    /// <summary>
    /// Rebuilds the slides and resets to the first one. The backing field is set directly and the
    /// change raised by hand, so ActiveSlide is reassigned even when the index was already 0.
    /// </summary>
    private void ApplyNews(IReadOnlyList<NewsItem> items)
    {
        NewsSlides.Clear();
        foreach (var item in items) NewsSlides.Add(item);
        _activeSlideIndex = 0;
        OnPropertyChanged(nameof(ActiveSlideIndex));
        ActiveSlide = NewsSlides.Count == 0 ? null : NewsSlides[0];
    }

    // Replaces everything after the read-only online card (index 0).
    private void ApplyInfo(IReadOnlyList<InfoCard> cards)
    {
        // Example: with the online card and three cards from an earlier load, three removals leave
        // only the online card before the new cards are appended.
        while (InfoCards.Count > 1)
        {
            InfoCards.RemoveAt(1);
        }
        foreach (var card in cards)
        {
            InfoCards.Add(card);
        }
    }

    /// <summary>
    /// Checks for a launcher update after a 2 s delay, when AutoUpdate is on, and asks before
    /// applying. An error sets the idle status again. When an update is applied, the CEF
    /// announcement is skipped.
    /// </summary>
    private async Task CheckForLauncherUpdateAsync()
    {
        // Set just before ApplyUpdateAsync starts, so it stays true even if applying throws, and
        // the CEF announcement is then skipped.
        var appliedUpdate = false;
        try
        {
            // Brief delay so the main window has finished initialising before the update prompt appears.
            await Task.Delay(2000);

            // With AutoUpdate off no check is made, and the run goes on as if none were found.
            var updateResult = _settingsService.Settings.AutoUpdate
                ? await _launcherUpdate.CheckForUpdateAsync()
                : new UpdateCheckResult { UpdateAvailable = false };

            if (updateResult.UpdateAvailable)
            {
                SetStatus(GameStatusKind.Loading, "ОНОВЛЕННЯ ЛАУНЧЕРА", "Доступна нова версія " + updateResult.NewVersion);

                // UpdateSize is in bytes: 15,728,640 gives "15.0 MB", and zero or a negative value
                // shows the unknown label.
                var sizeText = updateResult.UpdateSize > 0
                    ? $"{updateResult.UpdateSize / 1024.0 / 1024.0:F1} MB"
                    : "Невідомо";
                var userConfirmed = false;
                await RunOnUiThreadAsync(() =>
                {
                    var mainWindow = App.Services.GetService<MainWindow>();
                    try
                    {
                        mainWindow?.SetModalBlur(true);
                        userConfirmed = ConfirmDialog.Show(mainWindow,
                            "Оновлення доступне",
                            "Доступна нова версія лаунчера.\nБажаєте оновити зараз?",
                            updateResult.NewVersion,
                            sizeText,
                            "Оновити зараз",
                            "Пізніше",
                            SymbolRegular.ArrowDownload24);
                    }
                    finally
                    {
                        mainWindow?.SetModalBlur(false);
                    }
                });

                if (userConfirmed)
                {
                    _snackbarService.Show("Оновлення лаунчера", "Завантаження версії " + updateResult.NewVersion + "...", ControlAppearance.Info, new SymbolIcon(SymbolRegular.ArrowDownload24, 14), TimeSpan.FromSeconds(5));

                    // In-place app updates can't write into a system folder without admin rights -
                    // make that consequence explicit instead of a silent, disruptive relaunch on failure.
                    if (!_launcherUpdate.IsInstalled && AppContext.BaseDirectory.Contains("Program Files", StringComparison.OrdinalIgnoreCase))
                    {
                        // Shown only when the launcher was not installed by its installer and runs
                        // from a path containing "Program Files"; ApplyUpdateAsync still runs
                        // afterwards.
                        _snackbarService.Show("Потрібні права адміністратора", "Лаунчер встановлено в системну папку. Якщо оновлення не вдасться, запустіть лаунчер від імені адміністратора.", ControlAppearance.Info, new SymbolIcon(SymbolRegular.ShieldTask16, 14), TimeSpan.FromSeconds(8));
                    }
                    appliedUpdate = true;
                    // Progress<T> posts each report to the context captured here, so the status
                    // updates reach the UI thread when this method runs there.
                    await _launcherUpdate.ApplyUpdateAsync(new Progress<LauncherUpdateProgress>(p =>
                    {
                        SetStatus(GameStatusKind.Loading, "ОНОВЛЕННЯ ЛАУНЧЕРА", $"{p.Status} ({p.ProgressPercent}%)");
                    }));
                }
                else
                {
                    SetIdleStatus();
                }
            }
            else
            {
                SetIdleStatus();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update launcher");
            SetIdleStatus();
        }

        if (!appliedUpdate)
        {
            await MaybeShowCefAnnouncementAsync();
        }
    }

    /// <summary>
    /// Shows the one-time notice and sets CefAnnouncementShown only after the dialog closes. If the
    /// dialog throws, the flag is not set and the notice can appear on a later start; if only the
    /// save fails, the flag is set in memory but not stored.
    /// </summary>
    private async Task MaybeShowCefAnnouncementAsync()
    {
        try
        {
            if (_settingsService.Settings.CefAnnouncementShown)
            {
                return;
            }

            await RunOnUiThreadAsync(() =>
            {
                var mainWindow = App.Services.GetService<MainWindow>();
                try
                {
                    mainWindow?.SetModalBlur(true);
                    ConfirmDialog.ShowAcknowledge(mainWindow,
                        "НОВІ ІНТЕРФЕЙСИ (BETA)",
                        "Нові ігрові інтерфейси (CEF) тепер вимкнені за замовчуванням. Увімкнути їх можна в Налаштуваннях.\n\nЗараз триває активне тестування. Будемо вдячні, якщо ви увімкнете їх і допоможете нам з тестуванням.",
                        "ЗРОЗУМІЛО",
                        SymbolRegular.Info24);
                }
                finally
                {
                    mainWindow?.SetModalBlur(false);
                }
            }).ConfigureAwait(false);

            _settingsService.Settings.CefAnnouncementShown = true;
            await _settingsService.SaveAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show CEF announcement");
        }
    }
}
