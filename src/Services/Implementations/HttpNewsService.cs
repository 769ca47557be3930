/*
 * Fetches the news list, maps each entry to a NewsItem, stores the list in the local cache, sets
 * LastResult and starts image preloading. There is no special 404 case here, so any non-success
 * status, network error, bad JSON or cancellation falls back to the cached list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenbeNia.Helpers;
using RenbeNia.Models;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.Services.Implementations;

/// <summary>
/// Производственная реализация через Srv: GET /api/v1/content/news.
/// </summary>
public sealed class HttpNewsService : INewsService
{
    private readonly HttpClient _http;
    private readonly LocalContentCache _cache;

    public IReadOnlyList<NewsItem>? LastResult { get; private set; }

    public HttpNewsService(HttpClient http, LocalContentCache cache)
    {
        _http = http;
        _cache = cache;
    }

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken ct)
    {
        try
        {
            var dto = await _http.GetFromJsonAsync<DtoList>("/api/v1/content/news", JsonOpts, ct);
            // A missing Items array gives an empty list. The JSON field "detail_md" (DetailMd)
            // becomes DetailMarkdown.
            var items = (dto?.Items ?? new()).Select(d => new NewsItem
            {
                Id = d.Id,
                Title = d.Title,
                ImageUrl = d.ImageUrl,
                DetailMarkdown = d.DetailMd,
                UpdatedAt = d.UpdatedAt,
            }).ToList();
            // If this cache write throws, the catch returns the cached copy rather than the
            // freshly fetched items.
            await _cache.WriteNewsAsync(items);
            LastResult = items;
            // опережающий прогрев кэша картинок
            foreach (var item in items)
            {
                // Items with a null or empty ImageUrl are skipped and get no preload.
                if (!string.IsNullOrEmpty(item.ImageUrl))
                {
                    // The preload call is not awaited, so FetchAsync returns without waiting for
                    // any image download.
                    NewsImageUrlConverter.PreloadAsync(item.ImageUrl);
                }
            }
            return items;
        }
        catch (Exception)
        {
            var cached = await _cache.ReadNewsAsync();
            LastResult = cached;
            return cached;
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private sealed record DtoList(List<Dto> Items);
    private sealed record Dto(int Id, string Title, string? ImageUrl, string DetailMd, DateTime UpdatedAt);
}
