/*
 * Shows the install-location dialog modally on the UI thread, owned by the main window and
 * blurring it when one is registered. Returns the chosen path, or null when the dialog is not
 * confirmed.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RenbeNia.Services.Abstractions;
using RenbeNia.Views.Windows;

namespace RenbeNia.Services.Implementations;

/// <summary>
/// Install location dialog (<see cref="InstallLocationWindow"/>), shown modally over
/// the launcher window with its modal blur applied.
/// </summary>
public class WpfInstallLocationService : IInstallLocationService
{
    public Task<string?> SelectAsync()
    {
        // A call from another thread is run synchronously on the dispatcher, where this method
        // runs again.
        if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(SelectAsync);
        }

        var mainWindow = App.Services.GetService<MainWindow>();
        var window = new InstallLocationWindow();
        if (mainWindow != null)
        {
            window.Owner = mainWindow;
            mainWindow.SetModalBlur(true);
        }

        try
        {
            var result = window.ShowDialog() == true ? window.SelectedPath : null;
            return Task.FromResult(result);
        }
        finally
        {
            // The blur is removed in finally, so it clears even if ShowDialog throws.
            mainWindow?.SetModalBlur(false);
        }
    }
}
