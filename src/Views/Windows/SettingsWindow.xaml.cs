/*
 * A settings dialog that hosts SettingsPage over a SettingsViewModel and forwards launcher actions
 * to the shared DashboardViewModel. The CEF toggle applies its new state through
 * ApplyCefToggleCommand. Restore starts a file verification after confirmation, and the build
 * buttons switch builds after confirmation. When the game is not installed, restore (after asking)
 * and the build buttons run PlayCommand instead. Restore and build actions close this window
 * before running the dashboard command.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using RenbeNia.ViewModels;
using RenbeNia.Views.Pages;
using Wpf.Ui.Controls;

namespace RenbeNia.Views.Windows
{
    public partial class SettingsWindow : Window
    {
        private const SymbolRegular InstallSymbol = (SymbolRegular)61777;

        private readonly DashboardViewModel _dashboardViewModel;
        /// <summary>
        /// Set while code changes CefToggle itself, so CefToggle_Toggled ignores those programmatic
        /// changes instead of treating them as user input.
        /// </summary>
        private bool _initializingCefToggle;

        public SettingsWindow(SettingsViewModel settingsViewModel, DashboardViewModel dashboardViewModel)
        {
            InitializeComponent();
            DataContext = settingsViewModel;
            SettingsFrame.Content = new SettingsPage(settingsViewModel);
            _dashboardViewModel = dashboardViewModel;
            // Guarded so that loading the initial state from the view model does not run
            // ApplyCefToggleCommand.
            _initializingCefToggle = true;
            CefToggle.IsChecked = settingsViewModel.CefEnabled;
            _initializingCefToggle = false;
        }

        private void CefToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_initializingCefToggle)
            {
                return;
            }
            bool enabled = CefToggle.IsChecked == true;
            // While a download or another toggle runs nothing is applied, so the toggle goes back.
            if (!_dashboardViewModel.IsDownloading && _dashboardViewModel.ApplyCefToggleCommand.CanExecute(enabled))
            {
                _dashboardViewModel.ApplyCefToggleCommand.Execute(enabled);
            }
            else
            {
                // Reverting under the guard keeps this handler from re-entering; for example,
                // switching on during a download shows the toggle off again at once.
                _initializingCefToggle = true;
                CefToggle.IsChecked = !enabled;
                _initializingCefToggle = false;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            // With no game installed there is nothing to restore, so a confirmed dialog runs
            // PlayCommand instead.
            if (!_dashboardViewModel.IsGameInstalled)
            {
                if (ConfirmDialog.Show(this, "ГРА НЕ ВСТАНОВЛЕНА", "Відновити можна лише встановлену гру. Бажаєте встановити її зараз?", null, null, "Встановити", "Скасувати", InstallSymbol))
                {
                    Close();
                    ICommand play = _dashboardViewModel.PlayCommand;
                    if (play.CanExecute(null))
                    {
                        play.Execute(null);
                    }
                }
                return;
            }

            if (new ConfirmRestoreWindow { Owner = this }.ShowDialog() == true)
            {
                Close();
                _dashboardViewModel.VerifyFilesCommand.Execute(null);
            }
        }

        private void CreditsLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the credits link with the default shell handler and marks the navigation
            // handled.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// The build id comes from the clicked button's Tag, and non-button senders or blank tags
        /// do nothing. If the game is missing, the window closes and PlayCommand runs. Otherwise
        /// the switch needs both SwitchBuildCommand.CanExecute and a confirmed
        /// ConfirmBuildSwitchWindow.
        /// </summary>
        private void BuildPill_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button button)
            {
                return;
            }
            if (button.Tag is not string build || string.IsNullOrWhiteSpace(build))
            {
                return;
            }

            if (!_dashboardViewModel.IsGameInstalled)
            {
                Close();
                ICommand play = _dashboardViewModel.PlayCommand;
                if (play.CanExecute(null))
                {
                    play.Execute(null);
                }
                return;
            }

            if (!_dashboardViewModel.SwitchBuildCommand.CanExecute(build))
            {
                return;
            }
            if (new ConfirmBuildSwitchWindow { Owner = this }.ShowDialog() != true)
            {
                return;
            }
            Close();
            _dashboardViewModel.SwitchBuildCommand.Execute(build);
        }
    }
}
