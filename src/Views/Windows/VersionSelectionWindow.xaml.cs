/*
 * Dialog for picking one of two builds, keyed by the slugs "standard" and "graphics", with each
 * build's size shown on its card. The constructor preselects "graphics" and fills both size labels
 * from an optional slug-to-size map. Clicking a card stores its slug in SelectedBuildSlug and
 * restyles both cards through SetCardActive. Download closes with DialogResult true and Close with
 * false, so a caller of ShowDialog reads SelectedBuildSlug only after a true result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RenbeNia.Helpers;

namespace RenbeNia.Views.Windows;

public partial class VersionSelectionWindow : Window
{
    /// <summary>
    /// Static brushes shared by every window instance; the Inactive set styles the unselected card
    /// and the Active set plus Gold style the selected one.
    /// </summary>
    private static readonly SolidColorBrush InactiveCardBg       = new(Color.FromArgb(0xFF, 0x0A, 0x0A, 0x0A));
    private static readonly SolidColorBrush InactiveCardBorder   = new(Color.FromArgb(0xFF, 0x33, 0x33, 0x33));
    private static readonly SolidColorBrush InactiveIconWrapBg   = new(Color.FromArgb(0xFF, 0x1A, 0x1A, 0x1A));
    private static readonly SolidColorBrush InactiveIconStroke   = new(Color.FromArgb(0xFF, 0x88, 0x88, 0x88));
    private static readonly SolidColorBrush InactiveTitle        = new(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));

    private static readonly SolidColorBrush ActiveCardBg         = new(Color.FromArgb(0x0D, 0xFF, 0xD7, 0x00));
    private static readonly SolidColorBrush ActiveCardBorder     = new(Color.FromArgb(0xFF, 0xFF, 0xD7, 0x00));
    private static readonly SolidColorBrush ActiveIconWrapBg     = new(Color.FromArgb(0x33, 0xFF, 0xD7, 0x00));
    private static readonly SolidColorBrush Gold                 = new(Color.FromArgb(0xFF, 0xFF, 0xD7, 0x00));

    /// <summary>
    /// Only ever set to "standard" or "graphics" in this class.
    /// </summary>
    public string? SelectedBuildSlug { get; private set; }

    /// <summary>
    /// Passes a null map, so both size labels get ByteSize.Format(null).
    /// </summary>
    public VersionSelectionWindow() : this(null) { }

    public VersionSelectionWindow(IReadOnlyDictionary<string, long?>? sizeBySlug)
    {
        InitializeComponent();

        // Preselecting before SetCardActive keeps the stored slug and the highlighted card in
        // agreement from the first render.
        SelectedBuildSlug = "graphics";

        SetCardActive(isStandard: false);

        StandardSize.Text = ByteSize.Format(LookupSize(sizeBySlug, "standard"));
        GraphicsSize.Text = ByteSize.Format(LookupSize(sizeBySlug, "graphics"));
    }

    /// <summary>
    /// Yields null when the map is null, lacks the slug, or stores null; e.g. {"standard": 1024}
    /// gives 1024 for "standard" and null for "graphics".
    /// </summary>
    private static long? LookupSize(IReadOnlyDictionary<string, long?>? map, string slug)
        => map is not null && map.TryGetValue(slug, out var size) ? size : null;

    private void RootGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Lets the window be dragged by pressing the left button anywhere on the root grid.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SelectStandard_Click(object sender, MouseButtonEventArgs e)
    {
        SelectedBuildSlug = "standard";
        SetCardActive(isStandard: true);
    }

    private void SelectGraphics_Click(object sender, MouseButtonEventArgs e)
    {
        SelectedBuildSlug = "graphics";
        SetCardActive(isStandard: false);
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        // Keeps Download from confirming when no build is selected.
        if (SelectedBuildSlug is null) return;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Styles both cards from one flag so exactly one looks selected, with its border drawn at 1.5
    /// instead of 1.0.
    /// </summary>
    private void SetCardActive(bool isStandard)
    {
        StandardCard.Background       = isStandard ? ActiveCardBg     : InactiveCardBg;
        StandardCard.BorderBrush      = isStandard ? ActiveCardBorder : InactiveCardBorder;
        StandardCard.BorderThickness  = new Thickness(isStandard ? 1.5 : 1.0);
        StandardIconWrap.Background   = isStandard ? ActiveIconWrapBg : InactiveIconWrapBg;
        StandardIcon.Stroke           = isStandard ? Gold             : InactiveIconStroke;
        StandardTitle.Foreground      = isStandard ? Gold             : InactiveTitle;

        // The graphics card takes the opposite of each choice made for the standard card above.
        GraphicsCard.Background       = isStandard ? InactiveCardBg     : ActiveCardBg;
        GraphicsCard.BorderBrush      = isStandard ? InactiveCardBorder : ActiveCardBorder;
        GraphicsCard.BorderThickness  = new Thickness(isStandard ? 1.0 : 1.5);
        GraphicsIconWrap.Background   = isStandard ? InactiveIconWrapBg : ActiveIconWrapBg;
        GraphicsIcon.Fill             = isStandard ? InactiveIconStroke : Gold;
        GraphicsTitle.Foreground      = isStandard ? InactiveTitle   : Gold;
    }
}
