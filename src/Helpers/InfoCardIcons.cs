using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenbeNia.Helpers;

/// <summary>
/// The info card's icons: PNGs loaded from pack URIs, frozen and cached once per name so
/// repeated lookups reuse the same in-memory image.
/// </summary>
public static class InfoCardIcons
{
    /// <summary>
    /// The allow-list keeps arbitrary binding values from being turned into pack URIs, and it
    /// bounds the cache to these names.
    /// </summary>
    private static readonly HashSet<string> KnownNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "award", "bell", "coins", "crown", "flame", "gem", "gift", "globe",
        "heart", "megaphone", "rocket", "shield", "sparkles", "star", "sword", "target", "trophy",
    };

    /// <summary>
    /// Not thread-safe; callers are expected to run on the UI thread.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>null for a missing/unknown key — the caller stays icon-less, never crashes.</summary>
    public static ImageSource? TryGet(string? name)
    {
        if (string.IsNullOrEmpty(name) || !KnownNames.Contains(name)) return null;
        // Keyed case-insensitively, so "Star" and "star" share one entry; the URI below is
        // lowercased to match the asset names.
        if (_cache.TryGetValue(name, out var cached)) return cached;

        var uri = new Uri($"pack://application:,,,/Assets/icons/infocard/{name.ToLowerInvariant()}.png", UriKind.Absolute);
        try
        {
            // OnLoad decodes the image fully up front so the frozen bitmap holds no open
            // resource stream.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            // Only successful loads are cached, so a failed name is retried on every lookup.
            _cache[name] = bitmap;
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>
/// XAML binding converter: an info-card icon's string key → its frozen PNG, or null for a
/// missing/unknown key.
/// </summary>
public sealed class InfoCardIconValueConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Non-string values give null rather than an exception, so a wrong binding type shows no icon.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is string s ? InfoCardIcons.TryGet(s) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
