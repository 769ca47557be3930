/*
 * Reusable confirmation dialog configured through chained Set methods that fill named XAML
 * elements and return the same instance. Show and ShowAcknowledge build it, show it modally over
 * the given owner, and then report IsConfirmed, which only the primary button sets to true. A left
 * press anywhere on the window drags it.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace RenbeNia.Views.Windows;

public partial class ConfirmDialog : Window
{
    /// <summary>
    /// Stays false when the window is closed any way other than the primary button, including the
    /// secondary button.
    /// </summary>
    public bool IsConfirmed { get; private set; }

    public ConfirmDialog()
    {
        InitializeComponent();
        
        MouseLeftButtonDown += (s, e) => 
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };
    }
    
    public ConfirmDialog SetTitle(string title)
    {
        TitleText.Text = title;
        // Sets the window's own Title as well as the visible header text.
        Title = title;
        return this;
    }
    
    public ConfirmDialog SetMessage(string message)
    {
        MessageText.Text = message;
        return this;
    }
    
    public ConfirmDialog SetIcon(SymbolRegular symbol)
    {
        HeaderIcon.Symbol = symbol;
        return this;
    }
    
    public ConfirmDialog SetVersionInfo(string version, string size)
    {
        VersionText.Text = version;
        SizeText.Text = size;
        // The version panel becomes visible only when this method is called.
        VersionInfoPanel.Visibility = Visibility.Visible;
        return this;
    }
    
    public ConfirmDialog SetButtons(string primaryText, string secondaryText)
    {
        PrimaryButton.Content = primaryText;
        SecondaryButton.Content = secondaryText;
        return this;
    }

    /// <summary>
    /// Показує модальний діалог. Повертає true, якщо користувач натиснув основну кнопку.
    /// </summary>
    public static bool Show(Window? owner, string title, string message, string? version = null, string? size = null,
                            string primaryButtonText = "Так", string secondaryButtonText = "Ні",
                            SymbolRegular icon = SymbolRegular.QuestionCircle24)
    {
        var dialog = new ConfirmDialog()
            .SetTitle(title)
            .SetMessage(message)
            .SetIcon(icon)
            .SetButtons(primaryButtonText, secondaryButtonText);

        // Version info appears only for a non-empty version; a null size is shown as empty text.
        if (!string.IsNullOrEmpty(version))
            dialog.SetVersionInfo(version, size ?? "");

        dialog.Owner = owner;
        dialog.ShowDialog();
        // ShowDialog returns only after Close, so IsConfirmed already holds the answer here.
        return dialog.IsConfirmed;
    }
    
    public ConfirmDialog SetSingleButton(string primaryText)
    {
        PrimaryButton.Content = primaryText;
        SecondaryButton.Visibility = Visibility.Collapsed;
        // Moves the primary button to column 0, spanning three columns, so it fills the row while
        // the secondary button is collapsed.
        System.Windows.Controls.Grid.SetColumn(PrimaryButton, 0);
        System.Windows.Controls.Grid.SetColumnSpan(PrimaryButton, 3);
        return this;
    }
    
    public static bool ShowAcknowledge(Window? owner, string title, string message,
                                        string buttonText = "Продовжити",
                                        SymbolRegular icon = SymbolRegular.CheckmarkCircle24)
    {
        var dialog = new ConfirmDialog()
            .SetTitle(title)
            .SetMessage(message)
            .SetIcon(icon)
            .SetSingleButton(buttonText);

        dialog.Owner = owner;
        dialog.ShowDialog();
        // True only if the single button was pressed; closing the window any other way gives
        // false.
        return dialog.IsConfirmed;
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = true;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        Close();
    }
}
