using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenbeNia.Helpers;

// Loads the news slide's optional decorative image. The loader enforces a scheme
// allowlist and a size cap, and downloads and decodes off the UI thread without ever
// blocking page render.
//
// Cached in-memory for the launcher session only — an image changed mid-session will not
// refresh until the next launcher start.
public sealed class NewsImageUrlConverter : IValueConverter
{
    // One shared client for all image downloads.
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
        MaxResponseContentBufferSize = MaxBytes,
    };

    /// <summary>
    /// Entries are never removed, so memory grows with each distinct URL loaded this session.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> Cache = new();

    // Coalesces concurrent requests for the same URL into one network fetch.
    private static readonly ConcurrentDictionary<string, Task<BitmapImage?>> InFlight = new();

    /// <summary>5 MiB cap for the HttpClient response buffer.</summary>
    public const long MaxBytes = 5L * 1024 * 1024;

    public static bool IsAllowedImageScheme(string url)
    {
        // An unparseable or relative string is rejected here, before any request is made.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return true;
        // Loopback-only plain HTTP keeps local development and tests practical without
        // weakening the production security posture (https required for any real host).
        return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && uri.IsLoopback;
    }

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A null return means no image yet; the bound Image updates later through
        // RequestImageRefresh.
        if (value is not string url || string.IsNullOrEmpty(url)) return null;

        // Fast path only — never performs network I/O on the caller's (UI) thread.
        if (Cache.TryGetValue(url, out var cached)) return cached;
        // Not awaited: the load completes in the background and faults are swallowed inside the
        // task.
        EnsureLoadedAsync(url);
        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Pre-fetches a news-slide image on a background thread so the slide can usually
    /// show its image already in place.
    /// </summary>
    public static Task<BitmapImage?> PreloadAsync(string url) => EnsureLoadedAsync(url);

    /// <summary>
    /// GetOrAdd may run the factory twice under contention, but only one task is stored and
    /// returned. A load that finished before GetOrAdd stored its task is removed here, as its own
    /// removal ran too early.
    /// </summary>
    private static Task<BitmapImage?> EnsureLoadedAsync(string url)
    {
        var task = InFlight.GetOrAdd(url, static u => Task.Run(async () =>
        {
            try
            {
                if (!IsAllowedImageScheme(u)) return null;

                // Because of MaxResponseContentBufferSize, a body over MaxBytes throws, which is
                // caught below as a failed load.
                var bytes = await Http.GetByteArrayAsync(u).ConfigureAwait(false);

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
                // afterwards.
                bitmap.StreamSource = new MemoryStream(bytes);
                bitmap.EndInit();
                // Freezing is required because the bitmap is built on a pool thread and then used
                // on the UI thread.
                bitmap.Freeze();

                // The cache is written before the refresh, so the re-run Convert finds the bitmap.
                Cache[u] = bitmap;
                RequestImageRefresh();
                return (BitmapImage?)bitmap;
            }
            catch
            {
                // Any failure gives null, and nothing is cached, so a later Convert tries the URL
                // again.
                return null;
            }
            finally
            {
                // Removed on success and failure alike, so a failed URL is fetched again on the
                // next request.
                InFlight.TryRemove(u, out _);
            }
        }));
        if (task.IsCompleted) InFlight.TryRemove(new KeyValuePair<string, Task<BitmapImage?>>(url, task));
        return task;
    }

    // Once a bitmap lands in the cache, re-evaluates the Source binding of every Image in
    // the app's windows on the dispatcher so images whose first Convert call returned null
    // pick it up.
    private static void RequestImageRefresh()
    {
        var app = Application.Current;
        // During shutdown there may be no Application, and then there is nothing to refresh.
        if (app is null) return;

        app.Dispatcher.InvokeAsync(() =>
        {
            foreach (Window window in app.Windows)
            {
                RefreshImagesIn(window);
            }
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    // Walks the visual tree rather than the logical tree so Image controls inside control
    // templates are reached too.
    private static void RefreshImagesIn(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Image image)
            {
                var expression = BindingOperations.GetBindingExpression(image, Image.SourceProperty);
                // Images without a Source binding give null here and are skipped.
                expression?.UpdateTarget();
            }
            RefreshImagesIn(child);
        }
    }
}
