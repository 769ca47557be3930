/*
 * Fetches the info-block cards from the server, converts them to InfoCard models, saves them in
 * the local cache and keeps them in LastResult. A 404 answer yields an empty list and leaves the
 * cache untouched. Any other failure falls back to whatever the cache returns, and that value also
 * becomes LastResult. Failures include a network error, a non-success status, unreadable JSON or a
 * cancelled token.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenbeNia.Models;
using RenbeNia.Services.Abstractions;

namespace RenbeNia.Services.Implementations;

/// <summary>
/// Производственная реализация через Srv: GET /api/v1/content/info-block.
/// Локальный кэш + офлайн fallback.
/// </summary>
public sealed class HttpInfoBlockService : IInfoBlockService
{
    private readonly HttpClient _http;
    private readonly LocalContentCache _cache;

    public IReadOnlyList<InfoCard>? LastResult { get; private set; }

    public HttpInfoBlockService(HttpClient http, LocalContentCache cache)
    {
        _http = http;
        _cache = cache;
    }

    public async Task<IReadOnlyList<InfoCard>> FetchAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync("/api/v1/content/info-block", ct);
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                LastResult = Array.Empty<InfoCard>();
                return LastResult; // пустой массив — ни одной карточки
            }
            // Any non-success status other than 404 throws here and so ends up in the cached
            // fallback.
            resp.EnsureSuccessStatusCode();
            var dto = await resp.Content.ReadFromJsonAsync<Dto>(JsonOpts, ct);
            // A missing or null Cards array gives an empty list. Any IconKind other than exactly
            // "icon", null included, is treated as an image URL.
            var cards = (dto?.Cards ?? new()).Select(c => new InfoCard
            {
                IconKind = c.IconKind == "icon" ? InfoCardIconKind.Icon : InfoCardIconKind.ImageUrl,
                IconValue = c.IconValue,
                Title = c.Title,
                Subtitle = c.Subtitle,
            }).ToList();
            // The cache is written before LastResult is set, so a failing write lands in the catch
            // and the cached copy is returned instead.
            await _cache.WriteInfoBlockAsync(cards);
            LastResult = cards;
            return cards;
        }
        catch (Exception)
        {
            var cached = await _cache.ReadInfoBlockAsync();
            LastResult = cached;
            return cached;
        }
    }

    /// <summary>
    /// Snake-case naming maps IconKind to "icon_kind" and PublishedAt to "published_at" when
    /// reading the response.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private sealed record Dto(int Version, List<CardDto> Cards, DateTime PublishedAt);
    private sealed record CardDto(int Position, string IconKind, string IconValue, string Title, string Subtitle);
}
