/*
 * Modal yes/no confirmation: Confirm sets DialogResult to true and Cancel to false, each then
 * closing, so the caller's ShowDialog returns that value; a left press drags the window.
 */
using System.Windows;
using System.Windows.Input;

namespace RenbeNia.Views.Windows;

public partial class ConfirmBuildSwitchWindow : Window
{
    public ConfirmBuildSwitchWindow()
    {
        InitializeComponent();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
