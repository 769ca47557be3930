/*
 * These tests check that the info-block service maps the server's JSON cards into models and
 * stores them in a local cache. When the server cannot be reached, the service answers from that
 * cache. A 404 yields an empty list rather than the cached cards.
 */
using System.Net;
using RenbeNia.Models;
using RenbeNia.Services.Implementations;
using Xunit;

namespace RenbeNia.Tests;

public class InfoCardTests : IDisposable
{
    private readonly TempDir _cacheDir = new();
    /// <summary>
    /// Read by the handler on each request, so a test can change the server's status between
    /// fetches.
    /// </summary>
    private int _status = 200;
    private readonly LoopbackHttpServer _server;

    public InfoCardTests()
    {
        _server = new LoopbackHttpServer(context => context.Request.Url!.AbsolutePath == "/api/v1/content/info-block"
            ? LoopbackHttpServer.RespondAsync(context, _status, """
                {"version":3,"published_at":"2026-12-01T10:00:00Z","cards":[
                  {"position":1,"icon_kind":"icon","icon_value":"trophy","title":"Турнір","subtitle":"Щосуботи"},
                  {"position":2,"icon_kind":"image","icon_value":"https://cdn.example/gift.png","title":"Бонус","subtitle":"Для новачків"}]}
                """)
            : LoopbackHttpServer.RespondAsync(context, 404));
    }

    /// <summary>
    /// Every service built here shares the same cache folder, which is how a later, offline
    /// instance sees cards stored by an earlier one.
    /// </summary>
    private HttpInfoBlockService Service(string url) =>
        new(new HttpClient { BaseAddress = new Uri(url) }, new LocalContentCache(_cacheDir.Path));

    [Fact]
    public async Task Cards_are_mapped_and_served_from_the_cache_when_the_server_is_down()
    {
        var cards = await Service(_server.Url).FetchAsync(CancellationToken.None);

        // "icon" maps to Icon and "image" maps to ImageUrl, and the cards keep their position
        // order.
        Assert.Equal(new[] { InfoCardIconKind.Icon, InfoCardIconKind.ImageUrl }, cards.Select(c => c.IconKind));
        Assert.Equal("trophy", cards[0].IconValue);
        Assert.Equal("Для новачків", cards[1].Subtitle);

        // Nothing listens on this port, so the fetch fails and the cards must come from the cache
        // that the first fetch filled.
        var offline = Service($"http://127.0.0.1:{LoopbackHttpServer.FreeTcpPort()}");
        var cached = await offline.FetchAsync(CancellationToken.None);

        Assert.Equal(cards.Select(c => c.Title), cached.Select(c => c.Title));
        // The result returned is the same instance that LastResult holds.
        Assert.Same(cached, offline.LastResult);
    }

    [Fact]
    public async Task Not_found_means_no_cards()
    {
        await Service(_server.Url).FetchAsync(CancellationToken.None);
        // The cache is filled at this point, yet a 404 still means no cards at all.
        _status = (int)HttpStatusCode.NotFound;

        Assert.Empty(await Service(_server.Url).FetchAsync(CancellationToken.None));
    }

    public void Dispose()
    {
        _server.Dispose();
        _cacheDir.Dispose();
    }
}
