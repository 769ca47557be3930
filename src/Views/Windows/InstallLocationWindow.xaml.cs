/*
 * Both options end in TryCommit, which checks the length first and only then sets SelectedPath and
 * closes with DialogResult true. Errors go to ErrorPanel and leave the dialog open for another
 * choice. The first option derives the default path from the application's base directory. The
 * second asks for a folder, appends a game subfolder and creates it before committing.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using RenbeNia.Helpers;

namespace RenbeNia.Views.Windows;

/// <summary>
/// Діалог вибору папки, куди лаунчер встановлює гру: стандартне розташування
/// або власна папка. Шляхи, не коротші за MaxGamePathLength, відхиляються,
/// бо GTA SA не підтримує довгі шляхи.
/// </summary>
public partial class InstallLocationWindow : Window
{
    /// <summary>
    /// The limit is exclusive: a 99-character path passes and a 100-character one is rejected.
    /// </summary>
    private const int MaxGamePathLength = 100;

    /// <summary>Вибраний користувачем шлях. Заповнюється лише при DialogResult == true.</summary>
    public string SelectedPath { get; private set; }

    public InstallLocationWindow()
    {
        InitializeComponent();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Option1Card_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the press handled so it does not bubble on to ancestor handlers.
        e.Handled = true;
        var appDir = AppContext.BaseDirectory;
        // PathSafety picks the default location from the base directory and its IsVelopackInstall
        // check.
        var defaultPath = PathSafety.GetDefaultGamePath(appDir, PathSafety.IsVelopackInstall(appDir));
        TryCommit(defaultPath);
    }

    private void Option2Card_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;

        var dialog = new OpenFolderDialog
        {
            Title = "Виберіть папку для гри",
            Multiselect = false
        };
        // Cancelling the folder picker just returns and leaves this dialog open.
        if (dialog.ShowDialog() != true)
            return;

        // PathSafety makes sure a fixed game subfolder sits under the chosen folder.
        var chosen = PathSafety.EnsureGameSubfolder(dialog.FolderName, "BrataVia");

        try
        {
            // Creating the folder here surfaces permission or path errors early; on failure the
            // message is shown and nothing is committed.
            Directory.CreateDirectory(chosen);
        }
        catch (Exception ex)
        {
            ShowWriteError(chosen, ex);
            return;
        }

        TryCommit(chosen);
    }

    private void TryCommit(string path)
    {
        if (path.Length >= MaxGamePathLength)
        {
            ShowError(path.Length);
            return;
        }
        // SelectedPath is assigned only on this success path.
        SelectedPath = path;
        DialogResult = true;
        Close();
    }

    private void ShowError(int length)
    {
        ErrorText.Text =
            $"Шлях занадто довгий ({length} з {MaxGamePathLength}). " +
            "GTA SA не підтримує довгі шляхи.";
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void ShowWriteError(string path, Exception ex)
    {
        ErrorText.Text =
            "Не вдалося створити папку для гри:\n" + path + "\n" + ex.Message;
        ErrorPanel.Visibility = Visibility.Visible;
    }
}
