// Stand-in for the WPF-UI package's services (Wpf.Ui namespace), which this registry does not
// serve: only what RenbeNia registers and calls.
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

/// <summary>Shows short notifications in the window's <see cref="SnackbarPresenter"/>.</summary>
public interface ISnackbarService
{
    void SetSnackbarPresenter(SnackbarPresenter presenter);

    void Show(string title, string message, ControlAppearance appearance, SymbolIcon? icon, TimeSpan timeout);
}

public class SnackbarService : ISnackbarService
{
    private SnackbarPresenter? _presenter;

    public void SetSnackbarPresenter(SnackbarPresenter presenter) => _presenter = presenter;

    /// <summary>Shows the title and message in the presenter and hides them after the timeout.</summary>
    public void Show(string title, string message, ControlAppearance appearance, SymbolIcon? icon, TimeSpan timeout)
    {
        var presenter = _presenter;
        if (presenter is null) return;
        if (presenter.Dispatcher.CheckAccess()) presenter.Show(title, message, appearance, icon, timeout);
        else presenter.Dispatcher.Invoke(() => presenter.Show(title, message, appearance, icon, timeout), DispatcherPriority.Normal);
    }
}

/// <summary>Registered by the app; nothing calls a member.</summary>
public interface IContentDialogService
{
}

public class ContentDialogService : IContentDialogService
{
}
