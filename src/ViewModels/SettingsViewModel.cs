/*
 * Backs the settings page: it mirrors the settings service into observable properties, writes
 * edits back, and drives the build pills and the folder-size display. The constructor seeds
 * CefEnabled, starts an unawaited load that fills the properties and then the build list, and
 * re-reads everything whenever the service raises SettingsChanged. LoadFromService and LoadBuilds
 * both end in UpdateActiveBuild, which highlights the pill whose slug matches the active build,
 * but only when gta_sa.exe and samp.dll are both present in the game folder. Any change to
 * GamePath starts a background size scan of that folder.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Wpf.Ui;
using Wpf.Ui.Controls;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.ViewModels
{
    public partial class BuildPillItem : ObservableObject
    {
        public string Slug { get; }
        public string Name { get; }

        public BuildPillItem(string slug, string name)
        {
            Slug = slug;
            Name = name;
        }

        /// <summary>
        /// Observable so the pill's highlight refreshes when UpdateActiveBuild sets or clears it,
        /// while Slug and Name stay fixed after construction.
        /// </summary>
        [ObservableProperty]
        private bool _isActive;
    }

    public partial class SettingsViewModel : ObservableObject
    {
        private readonly ILogger<SettingsViewModel> _logger;
        private readonly ISnackbarService _snackbarService;
        private readonly ISettingsService _settingsService;
        private readonly IBuildSwitcherService _buildSwitcherService;
        private readonly ILauncherUpdateService _launcherUpdateService;

        [ObservableProperty]
        private string _gamePath = string.Empty;

        [ObservableProperty]
        private string _playerNickname = string.Empty;

        [ObservableProperty]
        private bool _autoUpdate = true;

        [ObservableProperty]
        private bool _cefEnabled;

        [ObservableProperty]
        private string _pathWarning = string.Empty;

        [ObservableProperty]
        private string _gameVersion = "Не встановлено";

        [ObservableProperty]
        private string _launcherVersion = string.Empty;

        /// <summary>
        /// LoadBuilds rebuilds this list in full, and UpdateActiveBuild reads it, so until
        /// LoadBuilds runs no pill is active and the label falls back to the default text.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<BuildPillItem> _availableBuilds = new();

        [ObservableProperty]
        private string _activeBuildName = "ВЕРСІЯ ГРИ";

        /// <summary>
        /// Holds the formatted result of RefreshGameFolderSizeAsync, or a dash when the path is
        /// empty, missing or the scan failed.
        /// </summary>
        [ObservableProperty]
        private string _gameFolderSize = "—";

        /// <summary>Фактическая длина пути GTA SA.</summary>
        private const int MaxGamePathLength = 100;

        public SettingsViewModel(
            ILogger<SettingsViewModel> logger,
            ISnackbarService snackbarService,
            ISettingsService settingsService,
            IBuildSwitcherService buildSwitcherService,
            ILauncherUpdateService launcherUpdateService
        )
        {
            _logger = logger;
            _snackbarService = snackbarService;
            _settingsService = settingsService;
            _buildSwitcherService = buildSwitcherService;
            _launcherUpdateService = launcherUpdateService;

            // Инициализируем сразу чтобы Binding не использовал дефолтное значение
            _cefEnabled = _settingsService.Settings.CefEnabled;

            // Started without awaiting, so the constructor returns before settings are loaded, and
            // properties keep their initial values until LoadAsync completes and LoadFromService
            // runs.
            _ = InitializeAsync();

            // Подписываемся на все изменения с сервиса
            _settingsService.SettingsChanged += () => LoadFromService();
        }

        private async Task InitializeAsync()
        {
            // Загружаем настройки из файла
            await _settingsService.LoadAsync();
            // Properties are filled before builds, so the UpdateActiveBuild call inside
            // LoadFromService finds an empty collection here, and LoadBuilds repeats it once the
            // pills exist.
            LoadFromService();
            LoadBuilds();
        }

        private void LoadFromService()
        {
            var s = _settingsService.Settings;
            GamePath = s.GamePath;
            AutoUpdate = s.AutoUpdate;
            CefEnabled = s.CefEnabled;
            PlayerNickname = s.Nickname;
            LauncherVersion = _launcherUpdateService.CurrentVersion;
            var installed = IsGameInstalledOnDisk(s.GamePath);
            // The stored version is shown only when both game files are found, so a saved version
            // with samp.dll deleted shows the not-installed text, and so does a null stored
            // version.
            GameVersion = installed ? s.ActiveInstalledVersion ?? "Не встановлено" : "Не встановлено";
            UpdateActiveBuild(GetEffectiveActiveSlug());
        }

        /// <summary>
        /// «Активная сборка» из настроек считается только если игра физически
        /// есть на диске. Иначе — пусто (погашенный пилл).
        /// </summary>
        private string GetEffectiveActiveSlug()
        {
            var s = _settingsService.Settings;
            // Returning an empty slug instead of the stored one makes UpdateActiveBuild clear
            // every pill.
            return IsGameInstalledOnDisk(s.GamePath) ? s.ActiveBuild : "";
        }

        private static bool IsGameInstalledOnDisk(string gamePath)
        {
            // An empty or blank path counts as not installed without touching the disk.
            if (string.IsNullOrWhiteSpace(gamePath)) return false;
            var exePath = Path.Combine(gamePath, "gta_sa.exe");
            var dllPath = Path.Combine(gamePath, "samp.dll");
            return File.Exists(exePath) && File.Exists(dllPath);
        }

        private void LoadBuilds()
        {
            var builds = _buildSwitcherService.GetAvailableBuilds();

            var app = Application.Current;
            // Without a WPF Application there is no dispatcher, so the list is left unpopulated.
            if (app == null) return;

            // The builds are fetched before this call, and only the collection edits and the
            // highlight run on the UI thread through a synchronous Invoke.
            app.Dispatcher.Invoke(() =>
            {
                AvailableBuilds.Clear();
                foreach (var b in builds)
                    AvailableBuilds.Add(new BuildPillItem(b.Slug, b.Name));

                // Синхронизируем подсвеченный пилл с настройкой ActiveBuild.
                // В активный режим пилл попадает, только если ActiveBuild реально заполнен.
                UpdateActiveBuild(GetEffectiveActiveSlug());
            });
        }

        private void UpdateActiveBuild(string activeSlug)
        {
            // Пустой активный слаг → ни один из пиллов не помечается активным (сброс).
            foreach (var p in AvailableBuilds)
                p.IsActive = !string.IsNullOrEmpty(activeSlug) && p.Slug == activeSlug;

            // With an empty slug every IsActive is false; the label takes the first pill whose
            // slug matches, so slug "x" named "Classic" gives "CLASSIC", and with no match the
            // default label is shown upper-cased.
            var active = AvailableBuilds.FirstOrDefault(p => p.Slug == activeSlug);
            // Сброс → отображаем «ВЕРСІЯ ГРИ», иначе — имя активной сборки.
            ActiveBuildName = (active?.Name ?? "ВЕРСІЯ ГРИ").ToUpperInvariant();
        }

        /// <summary>
        /// Captures GamePath once, so a change during the scan does not mix sizes; a scan whose path
        /// is no longer the current one leaves the result to the later call.
        /// </summary>
        private async Task RefreshGameFolderSizeAsync()
        {
            var path = GamePath;
            
            // A missing folder shows a dash at once, without starting a scan.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                GameFolderSize = "—";
                return;
            }

            try
            {
                var size = await Task.Run(() =>
                {
                    long total = 0L;
                    var info = new DirectoryInfo(path);
                    // Hidden, system and reparse-point entries are skipped, so linked folders are
                    // not followed and such files are not counted, and inaccessible directories
                    // are passed over instead of throwing.
                    var options = new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
                    };
                    foreach (var f in info.EnumerateFiles("*", options))
                    {
                        try { total += f.Length; }
                        catch { /* файл исчез/залочен — пропускаем */ }
                    }
                    return total;
                });

                if (path == GamePath) GameFolderSize = FormatSize(size);
            }
            catch (Exception ex)
            {
                // Enumeration errors that the options do not absorb end here and reset the display
                // to a dash.
                _logger.LogWarning(ex, "Failed to compute game folder size for {Path}", path);
                GameFolderSize = "—";
            }
        }

        /// <summary>
        /// Перейменовує gta_sa.set у .bak — щоб гра при наступному запуску
        /// згенерувала свої default-параметри.
        /// </summary>
        [RelayCommand]
        private void ResetGameGraphics()
        {
            try
            {
                // The settings file is looked up under the user's Documents folder, not under the
                // game folder.
                var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var gtaUserDir = Path.Combine(docs, "GTA San Andreas User Files");
                var setFile = Path.Combine(gtaUserDir, "gta_sa.set");
                
                if (!File.Exists(setFile))
                {
                    _snackbarService.Show(
                        "Нічого скидати",
                        "Файл налаштувань гри не знайдено — гра створить його з типовою роздільністю при запуску.",
                        ControlAppearance.Info,
                        null,
                        TimeSpan.FromSeconds(5));
                    return;
                }

                // Перейменовуємо — не видаляємо, щоб user міг
                // відновити вручну якщо натиснув помилково і хоче свої параметри.
                File.Move(setFile, setFile + ".bak", overwrite: true);

                _logger.LogInformation("Reset GTA settings (gta_sa.set -> .bak) to fix video mode");
                _snackbarService.Show(
                    "Налаштування графіки скинуто",
                    "Запустіть гру — вона підбере коректну роздільність. Старі налаштування збережено у gta_sa.set.bak.",
                    ControlAppearance.Success,
                    null,
                    TimeSpan.FromSeconds(6));
            }
            catch (Exception ex)
            {
                // A locked file, as while the game is running, makes File.Move throw and lands
                // here.
                _logger.LogWarning(ex, "Failed to reset GTA graphics settings");
                _snackbarService.Show(
                    "Не вдалося скинути",
                    "Закрийте гру, якщо вона запущена, і спробуйте ще раз.",
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(6));
            }
        }

        /// <summary>
        /// Picks the largest unit the value reaches, in steps of 1024 with one decimal: 1536 bytes
        /// gives 1.5 КБ, 5368709120 gives 5.0 ГБ, and 512 stays 512 Б with no decimal; the decimal
        /// separator follows the current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            const double gb = 1024.0 * 1024.0 * 1024.0;
            const double mb = 1024.0 * 1024.0;
            const double kb = 1024.0;
            return bytes switch
            {
                >= (long)gb => $"{bytes / gb:F1} ГБ",
                >= (long)mb => $"{bytes / mb:F1} МБ",
                >= (long)kb => $"{bytes / kb:F1} КБ",
                _ => $"{bytes} Б"
            };
        }

        [RelayCommand]
        private void BrowseGamePath()
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Виберіть папку",
                Multiselect = false
            };
            // Cancelling or closing the dialog leaves the path and the warning unchanged.
            if (dialog.ShowDialog() != true) return;

            var selectedPath = dialog.FolderName;

            // Проверяем длину пути — в GTA SA это фактически жёсткое ограничение.
            // 100 — наш safe margin.
            if (selectedPath.Length >= MaxGamePathLength)
            {
                // Reached when the path has 100 or more characters, so 99 is the longest accepted;
                // the path is not stored and the previous GamePath stays.
                PathWarning = $"⚠\uFE0F Шлях занадто довгий ({selectedPath.Length}/{MaxGamePathLength}). " +
                              $"Виберіть C:\\Games";
                _snackbarService.Show(
                    "Увага!",
                    "Шлях занадто довгий для GTA San Andreas.",
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(5));
                return;
            }
            PathWarning = string.Empty;

            var gtaExe = Path.Combine(selectedPath, "gta_sa.exe");
            // A folder without gta_sa.exe is still accepted, and the notice only tells the user
            // the game will be installed there.
            if (!File.Exists(gtaExe))
            {
                _snackbarService.Show("Інформація", "Гра буде встановлена в цю папку", ControlAppearance.Info, null, TimeSpan.FromSeconds(3));
            }

            // Setting GamePath triggers the folder-size refresh, and the service copy is updated
            // and saved right away, without waiting for the save command.
            GamePath = selectedPath;
            _settingsService.Settings.GamePath = selectedPath;
            _settingsService.SaveAsync();

            _logger.LogInformation("Game path selected: {Path} (length: {Length})", selectedPath, selectedPath.Length);
        }

        [RelayCommand]
        private async Task SaveSettingsAsync()
        {
            try
            {
                // A blank nickname stops the save before anything is copied to the service, so
                // none of the other edits are persisted either.
                if (string.IsNullOrWhiteSpace(PlayerNickname))
                {
                    _snackbarService.Show("Помилка", "Введіть нікнейм гравця", ControlAppearance.Danger, null, TimeSpan.FromSeconds(3));
                    return;
                }

                // Only path, nickname and auto-update are copied here, and the save is awaited so
                // its errors reach the catch below.
                _settingsService.Settings.GamePath = GamePath;
                _settingsService.Settings.Nickname = PlayerNickname;
                _settingsService.Settings.AutoUpdate = AutoUpdate;

                await _settingsService.SaveAsync();

                _snackbarService.Show("Збережено", "Налаштування успішно збережено", ControlAppearance.Success, null, TimeSpan.FromSeconds(2));
                _logger.LogInformation("Settings saved: GamePath={GamePath}, Nickname={Nickname}", GamePath, PlayerNickname);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save settings");
                // The exception message is shown to the user as it is.
                _snackbarService.Show("Помилка", ex.Message, ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
            }
        }

        [RelayCommand]
        private void ResetSettings()
        {
            // After Reset, LoadFromService refreshes the bound properties and the pill highlight,
            // but the pill list itself is not reloaded.
            _settingsService.Reset();
            LoadFromService();
            _snackbarService.Show("Скинуто", "Налаштування відновлено до стандартних", ControlAppearance.Info, null, TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Generated hook called when GamePath gets a different value, whether from the dialog,
        /// LoadFromService or the binding.
        /// </summary>
        partial void OnGamePathChanged(string value)
        {
            // Обновляем размер в фоне: диск может быть медленным, не блокируем UI.
            _ = RefreshGameFolderSizeAsync();
        }
    }
}
