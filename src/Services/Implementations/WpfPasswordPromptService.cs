/*
 * Shows the password prompt modally on the UI thread over the blurred main window, returning the
 * entered password or null when the dialog is not confirmed.
 */
using Microsoft.Extensions.DependencyInjection;
using RenbeNia.Services.Abstractions;
using RenbeNia.Views.Windows;

namespace RenbeNia.Services.Implementations;

/// <summary>
/// Modal password prompt, shown over the blurred launcher window.
/// </summary>
public class WpfPasswordPromptService : IPasswordPromptService
{
    public string? Prompt()
    {
        // A caller on another thread blocks while the dispatcher runs this method again.
        if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(Prompt);
        }

        var mainWindow = App.Services.GetService<MainWindow>();
        var window = new PasswordPromptWindow();
        if (mainWindow != null)
        {
            window.Owner = mainWindow;
            mainWindow.SetModalBlur(true);
        }

        try
        {
            return window.ShowDialog() == true ? window.Password : null;
        }
        finally
        {
            // Removing the blur in finally restores the window even if the dialog throws.
            mainWindow?.SetModalBlur(false);
        }
    }
}
