/*
 * Hosts the launcher's borderless main window. The constructor places a dashboard page in a frame
 * inside SlideContent, binds the shared view model, and gives the snackbar presenter to the
 * snackbar service. Every appearance and disappearance goes through PlayWindowAnimation, which
 * scales and fades RootBorder together, and the async wrapper lets minimize and close wait for the
 * storyboard to end before changing state or shutting down. A window hook sends system minimize
 * commands into the same animated path, where _isAnimating stops overlapping requests. The other
 * handlers drag the window, open settings behind a blur, or launch external links.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using RenbeNia.ViewModels;
using RenbeNia.Views.Pages;
using RenbeNia.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace RenbeNia;

public partial class MainWindow : Window
{
    private readonly ISnackbarService _snackbarService;
    private readonly DashboardViewModel _viewModel;
    /// <summary>
    /// Set while the minimize animation runs, so a second request, from the button or the system
    /// command, is ignored until WindowState has changed.
    /// </summary>
    private bool _isAnimating;

    // Мінімізацію через панель завдань / Win+Down перехоплюємо через WM_SYSCOMMAND
    // і проганяємо через анімовану MinimizeWithAnimationAsync.
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_MINIMIZE = 0xF020;

    public MainWindow(DashboardViewModel viewModel, ISnackbarService snackbarService)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _snackbarService = snackbarService;

        DataContext = _viewModel;
        // The page gets the same view model instance as the window, so both bind to one state; the
        // frame's navigation bar is hidden.
        SlideContent.Children.Add(new Frame { NavigationUIVisibility = NavigationUIVisibility.Hidden, Content = new DashboardPage(_viewModel) });

        // Registers the presenter so snackbars shown through this service, including OpenUrl's
        // error, appear in this window.
        _snackbarService.SetSnackbarPresenter(SnackbarPresenter);

        // Entry animation: grows from 92% to full size while fading in over 220 ms with ease-out.
        Loaded += (_, _) => PlayWindowAnimation(0.92, 1.0, 0.0, 1.0, 220, EasingMode.EaseOut);

        // При поверненні вікна до нормального стану проганяємо анімацію появи.
        StateChanged += OnWindowStateChanged;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle only exists from OnSourceInitialized on, which is why the hook is
        // attached here rather than in the constructor.
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source?.AddHook(WindowProc);
    }

    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The low four bits of wParam are used by the system, so they are masked off before
        // comparing; for example 0xF022 & 0xFFF0 gives 0xF020.
        if (msg == WM_SYSCOMMAND && (wParam.ToInt32() & 0xFFF0) == SC_MINIMIZE)
        {
            // The task is not awaited because the hook must return at once; handled = true
            // suppresses default minimizing, and the animated method minimizes after the
            // storyboard ends.
            _ = MinimizeWithAnimationAsync();
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Only a return to Normal replays the entry animation; maximizing or minimizing skips it.
        if (WindowState != WindowState.Normal)
            return;

        // Перед анімацією ховаємо вміст, щоб вікно не спалахнуло у повному розмірі.
        RootBorder.Opacity = 0;
        // Local scale and opacity are set to the animation's start values before the storyboard is
        // queued.
        SetScale(0.92);

        // Queued at Render priority so the state change is processed before the animation starts.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
            () => PlayWindowAnimation(0.92, 1.0, 0.0, 1.0, 220, EasingMode.EaseOut));
    }

    private void RootGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press that lands directly on a background Rectangle or Grid clears keyboard focus, so
        // focused inputs lose focus when empty space is clicked.
        if (e.OriginalSource is System.Windows.Shapes.Rectangle or System.Windows.Controls.Grid)
        {
            Keyboard.ClearFocus();
            FocusManager.SetFocusedElement(this, null);
        }

        // Dragging starts only from the same background elements, so clicks on controls keep their
        // own behaviour.
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is System.Windows.Shapes.Rectangle or System.Windows.Controls.Grid)
            DragMove();
    }

    private async void Minimize_Click(object sender, RoutedEventArgs e)
        => await MinimizeWithAnimationAsync();

    private async Task MinimizeWithAnimationAsync()
    {
        if (_isAnimating) return;
        _isAnimating = true;

        // Exit animation: shrinks to 92% and fades out over 180 ms, and only then is the window
        // minimized.
        await PlayWindowAnimationAsync(1.0, 0.92, 1.0, 0.0, 180, EasingMode.EaseIn);

        WindowState = WindowState.Minimized;
        _isAnimating = false;
    }

    private async void Close_Click(object sender, RoutedEventArgs e)
    {
        // Waits for a 160 ms shrink-to-95% fade-out, then shuts down the whole application, not
        // just this window.
        await PlayWindowAnimationAsync(1.0, 0.95, 1.0, 0.0, 160, EasingMode.EaseIn);
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Adds or removes a 10-pixel blur on RootBorder; it is public, so code outside this class can
    /// toggle it too.
    /// </summary>
    public void SetModalBlur(bool on) =>
        RootBorder.Effect = on ? new System.Windows.Media.Effects.BlurEffect { Radius = 10 } : null;

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        SetModalBlur(true);
        // Resolved from the application's service container. Owner plus ShowDialog keeps it modal
        // over this window, and the blur is removed only after it closes.
        var window = App.Services.GetRequiredService<SettingsWindow>();
        window.Owner = this;
        window.ShowDialog();
        SetModalBlur(false);
    }

    private void NavSite_Click(object sender, RoutedEventArgs e) => OpenUrl("https://project.example/");
    private void NavForum_Click(object sender, RoutedEventArgs e) => OpenUrl("https://forum.project.example/");
    private void NavDonate_Click(object sender, RoutedEventArgs e) => OpenUrl("https://project.example/donate");
    private void NavFaq_Click(object sender, RoutedEventArgs e) => OpenUrl("https://project.example/document/faq");
    private void NavHelp_Click(object sender, RoutedEventArgs e) => OpenUrl("https://t.me/example_support_bot");
    private void Telegram_Click(object sender, RoutedEventArgs e) => OpenUrl("https://t.me/example_channel");
    private void Discord_Click(object sender, RoutedEventArgs e) => OpenUrl("https://dsc.gg/example_server");
    private void Instagram_Click(object sender, RoutedEventArgs e) => OpenUrl("https://www.instagram.com/example_project/");
    private void TikTok_Click(object sender, RoutedEventArgs e) => OpenUrl("https://www.tiktok.com/@example_project");
    private void YouTube_Click(object sender, RoutedEventArgs e) => OpenUrl("https://www.youtube.com/@example_project");

    /// <summary>
    /// Shell execute hands the URL to the system's default handler; any exception becomes a
    /// 5-second caution snackbar instead of propagating.
    /// </summary>
    private void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { _snackbarService.Show("Не вдалося відкрити посилання", "Перевірте, що у системі встановлено браузер за замовчуванням.", ControlAppearance.Caution, null, TimeSpan.FromSeconds(5)); }
    }

    private Task PlayWindowAnimationAsync(double fromScale, double toScale, double fromOpacity, double toOpacity, int durationMs, EasingMode easingMode)
    {
        // Turns the storyboard's Completed event into a Task so callers can await the end of the
        // animation.
        var tcs = new TaskCompletionSource();
        PlayWindowAnimation(fromScale, toScale, fromOpacity, toOpacity, durationMs, easingMode, () => tcs.SetResult());
        return tcs.Task;
    }

    private void PlayWindowAnimation(double fromScale, double toScale, double fromOpacity, double toOpacity, int durationMs, EasingMode easingMode, Action? onComplete = null)
    {
        var easing = new QuadraticEase { EasingMode = easingMode };
        var dur = TimeSpan.FromMilliseconds(durationMs);

        // All three animations share one storyboard, duration and easing, so scale and opacity
        // finish together and Completed fires once.
        var sb = new Storyboard();
        AddAnim(sb, RootBorder, "RenderTransform.ScaleX", fromScale, toScale, dur, easing);
        AddAnim(sb, RootBorder, "RenderTransform.ScaleY", fromScale, toScale, dur, easing);
        AddAnim(sb, RootBorder, "Opacity", fromOpacity, toOpacity, dur, easing);
        if (onComplete is not null)
            sb.Completed += (_, _) => onComplete();

        sb.Begin();
    }

    private static void AddAnim(Storyboard sb, DependencyObject target, string path,
        double from, double to, Duration duration, IEasingFunction easing)
    {
        // Builds one DoubleAnimation for the property path on target and adds it to the
        // storyboard; the RenderTransform.ScaleX/ScaleY paths resolve through the element's
        // current transform.
        var da = new DoubleAnimation(from, to, duration) { EasingFunction = easing };
        Storyboard.SetTarget(da, target);
        Storyboard.SetTargetProperty(da, new PropertyPath(path));
        sb.Children.Add(da);
    }

    private void SetScale(double value)
    {
        // Casts without a check, so RootBorder's RenderTransform must be a ScaleTransform, as the
        // animation paths also require.
        var st = (System.Windows.Media.ScaleTransform)RootBorder.RenderTransform;
        st.ScaleX = value;
        st.ScaleY = value;
    }
}
