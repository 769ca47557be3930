/*
 * Binds the settings page to the view model passed in at construction.
 */
using System.Windows.Controls;
using RenbeNia.ViewModels;

namespace RenbeNia.Views.Pages;

public partial class SettingsPage : Page
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
