/*
 * Stores news items and info cards as JSON lists in two files inside one folder, which the
 * constructor creates. Reads give an empty list when a file is absent or cannot be parsed. Writes
 * go through a temporary file that then replaces the old one.
 */
using System.IO;
using System.Text.Json;
using RenbeNia.Models;

namespace RenbeNia.Services.Implementations {
// Local content cache. News/info JSON lives in %AppData%\RenbeNia.
public sealed class LocalContentCache
{
    /// <summary>
    /// Case-insensitive matching lets cached JSON bind whatever the casing of its property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    private readonly string _dir;

    /// <summary>
    /// Defaults to a RenbeNia folder under the user's application data folder.
    /// </summary>
    public LocalContentCache() : this(DefaultDir()) { }

    public LocalContentCache(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(_dir);
    }

    private static string DefaultDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RenbeNia");

    public async Task<IReadOnlyList<NewsItem>> ReadNewsAsync() =>
        await ReadAsync<NewsItem>("news_cache.json");

    public async Task WriteNewsAsync(IReadOnlyList<NewsItem> items) =>
        await WriteAsync("news_cache.json", items);

    public async Task<IReadOnlyList<InfoCard>> ReadInfoBlockAsync() =>
        await ReadAsync<InfoCard>("info_cache.json");

    public async Task WriteInfoBlockAsync(IReadOnlyList<InfoCard> cards) =>
        await WriteAsync("info_cache.json", cards);

    private async Task<IReadOnlyList<T>> ReadAsync<T>(string name)
    {
        var path = Path.Combine(_dir, name);
        // A cache that was never written reads as an empty list.
        if (!File.Exists(path)) return Array.Empty<T>();
        try
        {
            using var fs = File.OpenRead(path);
            // A file holding just JSON null deserializes to null and is also turned into an empty
            // list.
            return await JsonSerializer.DeserializeAsync<List<T>>(fs, JsonOpts) ?? [];
        }
        catch (Exception)
        {
            // Corrupt cache is non-fatal.
            return Array.Empty<T>();
        }
    }

    private async Task WriteAsync<T>(string name, IReadOnlyList<T> items)
    {
        var path = Path.Combine(_dir, name);
        // Serializing into a .tmp file and then moving it over the target means a failed
        // serialization leaves the previous cache file untouched.
        var tmp = path + ".tmp";
        await using (var fs = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(fs, items, JsonOpts);
        }
        File.Move(tmp, path, overwrite: true);
    }
}
}
