namespace RenbeNia.Helpers;

using System.Windows.Media;
using RenbeNia.Models;

/// <summary>
/// The Game Status Card palette: the accent used for the status text, the icon tile behind
/// it, and its border, which all key off the same <see cref="GameStatusKind"/> values.
/// </summary>
internal static class GameStatusStyles
{
    // Each accent the status text can take: gold is the app's shared accent and covers
    // every state that is not an error, a launch or a cancellation.
    private static readonly SolidColorBrush Gold = Frozen(Color.FromRgb(0xFF, 0xD7, 0x00));
    /// <summary>
    /// All brushes are frozen once at type load and shared by every caller; they must never be
    /// modified.
    /// </summary>
    private static readonly SolidColorBrush Danger = Frozen(Color.FromRgb(0xFF, 0x4B, 0x4B));
    private static readonly SolidColorBrush Success = Frozen(Color.FromRgb(0x4C, 0xAF, 0x50));
    private static readonly SolidColorBrush Muted = Frozen(Color.FromRgb(0xAA, 0xAA, 0xAA));

    // The same accents at low alpha for the icon tile's circular backdrop, so each state
    // reads by hue at a glance.
    private static readonly SolidColorBrush GoldCircle = Frozen(Color.FromArgb(0x0F, 0xFF, 0xD7, 0x00));
    /// <summary>
    /// At an alpha of 0x0F, about 6% opacity, only the hue reads. Muted uses white rather than grey
    /// so it lifts off a dark card.
    /// </summary>
    private static readonly SolidColorBrush DangerCircle = Frozen(Color.FromArgb(0x0F, 0xFF, 0x4B, 0x4B));
    private static readonly SolidColorBrush SuccessCircle = Frozen(Color.FromArgb(0x0F, 0x4C, 0xAF, 0x50));
    private static readonly SolidColorBrush MutedCircle = Frozen(Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF));

    // The card's own border, a touch stronger than the tile's backdrop so the card still
    // reads as a container even at the same hue.
    private static readonly SolidColorBrush GoldStroke = Frozen(Color.FromArgb(0x33, 0xFF, 0xD7, 0x00));
    /// <summary>
    /// The 0x33 and 0x44 alphas, about 20% and 27%, sit above the backdrop's 0x0F so the border
    /// stays visible on the tile's hue.
    /// </summary>
    private static readonly SolidColorBrush DangerStroke = Frozen(Color.FromArgb(0x33, 0xFF, 0x4B, 0x4B));
    private static readonly SolidColorBrush SuccessStroke = Frozen(Color.FromArgb(0x44, 0x4C, 0xAF, 0x50));
    private static readonly SolidColorBrush MutedStroke = Frozen(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));

    /// <summary>
    /// Any kind not listed here, including kinds added later, falls back to gold. The three
    /// switches below must list the same kinds so text, tile and border stay in step.
    /// </summary>
    public static SolidColorBrush AccentBrush(GameStatusKind kind) => kind switch
    {
        GameStatusKind.Error => Danger,
        GameStatusKind.Launched => Success,
        GameStatusKind.Cancelled => Muted,
        _ => Gold,
    };

    public static SolidColorBrush CircleBgBrush(GameStatusKind kind) => kind switch
    {
        GameStatusKind.Error => DangerCircle,
        GameStatusKind.Launched => SuccessCircle,
        GameStatusKind.Cancelled => MutedCircle,
        _ => GoldCircle,
    };

    public static SolidColorBrush CardStrokeBrush(GameStatusKind kind) => kind switch
    {
        GameStatusKind.Error => DangerStroke,
        GameStatusKind.Launched => SuccessStroke,
        GameStatusKind.Cancelled => MutedStroke,
        _ => GoldStroke,
    };

    // Pack URI of the status icon shown in the card's icon tile.
    public static string IconSource(GameStatusKind kind) => kind switch
    {
        GameStatusKind.Loading => "pack://application:,,,/Assets/icons/playback/reload-50.png",
        GameStatusKind.Warning => "pack://application:,,,/Assets/icons/playback/pause-50.png",
        GameStatusKind.Error => "pack://application:,,,/Assets/icons/status/alert-50.png",
        GameStatusKind.Cancelled => "pack://application:,,,/Assets/icons/window/close-50.png",
        GameStatusKind.NotInstalled => "pack://application:,,,/Assets/icons/actions/package-50.png",
        GameStatusKind.Launched => "pack://application:,,,/Assets/icons/status/rocket-50.png",
        _ => "pack://application:,,,/Assets/icons/status/check-50.png",
    };

    /// <summary>
    /// A frozen color brush, safe to bind and reuse from any thread.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        // Freeze makes the brush read-only and usable across threads; the shared statics depend on
        // this.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
