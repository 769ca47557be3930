// Stand-in for the WPF-UI package's controls (Wpf.Ui.Controls), which this registry does not
// serve: only the controls, members and symbols RenbeNia names.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>Colour scheme of a notification.</summary>
public enum ControlAppearance
{
    Info,
    Success,
    Caution,
    Danger,
}

/// <summary>
/// Icon symbols; a value is the glyph's code point in the Windows icon font
/// (Segoe Fluent Icons / Segoe MDL2 Assets).
/// </summary>
public enum SymbolRegular
{
    Settings24 = 0xE713,
    QuestionCircle24 = 0xE897,
    CheckmarkCircle24 = 0xE930,
    ArrowRight48 = 0xE72A,
    ArrowDownload24 = 0xE896,
    ShieldTask16 = 0xEA18,
    Info24 = 0xE946,
}

/// <summary>Shows one symbol's glyph from the Windows icon font.</summary>
public class SymbolIcon : TextBlock
{
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(default(SymbolRegular), (d, e) => ((SymbolIcon)d).ShowGlyph()));

    public SymbolIcon()
    {
        FontFamily = IconFont;
        ShowGlyph();
    }

    public SymbolIcon(SymbolRegular symbol, double fontSize) : this()
    {
        Symbol = symbol;
        FontSize = fontSize;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private void ShowGlyph() => Text = Symbol == default ? string.Empty : char.ConvertFromUtf32((int)Symbol);
}

/// <summary>On/off switch: a toggle button with IsChecked, Checked and Unchecked.</summary>
public class ToggleSwitch : ToggleButton
{
}

/// <summary>Area where <see cref="ISnackbarService"/> shows its notifications.</summary>
public class SnackbarPresenter : ContentControl
{
    private DispatcherTimer? _hideTimer;

    /// <summary>Shows one notification, replacing the current one, until the timeout passes.</summary>
    public void Show(string title, string message, ControlAppearance appearance, SymbolIcon? icon, TimeSpan timeout)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White });

        var row = new DockPanel();
        if (icon is not null)
        {
            icon.Margin = new Thickness(0, 0, 12, 0);
            icon.Foreground = Brushes.White;
            icon.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(icon);
        }
        row.Children.Add(text);

        Content = new Border
        {
            Margin = new Thickness(16),
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(appearance switch
            {
                ControlAppearance.Success => Color.FromRgb(0x2E, 0x7D, 0x32),
                ControlAppearance.Caution => Color.FromRgb(0xB2, 0x6A, 0x00),
                ControlAppearance.Danger => Color.FromRgb(0xA4, 0x14, 0x1B),
                _ => Color.FromRgb(0x2A, 0x2A, 0x30),
            }),
            Child = row,
        };

        _hideTimer?.Stop();
        _hideTimer = new DispatcherTimer(timeout, DispatcherPriority.Normal, (s, _) =>
        {
            ((DispatcherTimer)s!).Stop();
            Content = null;
        }, Dispatcher);
    }
}
