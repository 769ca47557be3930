/*
 * Tests HttpNewsService against a loopback server and an on-disk cache. It swaps in a test copy of
 * the image converter, which the service calls to preload images. The first fetch maps the
 * server's items and fills the cache folder. A second service over the same folder then has to
 * serve the same items when the server answers 404.
 */
using System.Collections.Concurrent;
using RenbeNia.Services.Implementations;
using Xunit;

namespace RenbeNia.Helpers
{
    /// <summary>
    /// Test double for the WPF image converter, which cannot load on Linux: it records the URLs
    /// that HttpNewsService asks to preload.
    /// </summary>
    internal static class NewsImageUrlConverter
    {
        /// <summary>
        /// Static and concurrent, so URLs from every test that runs accumulate here; checks use
        /// Contains rather than equality.
        /// </summary>
        public static ConcurrentQueue<string> Preloaded { get; } = new();

        public static Task PreloadAsync(string url)
        {
            Preloaded.Enqueue(url);
            return Task.CompletedTask;
        }
    }
}

namespace RenbeNia.Tests
{
    public class NewsTests : IDisposable
    {
        private readonly TempDir _cacheDir = new();
        /// <summary>
        /// The handler reads this on each request, so changing it mid-test changes what later
        /// fetches get.
        /// </summary>
        private int _status = 200;
        private readonly LoopbackHttpServer _server;

        public NewsTests()
        {
            // Only the news path gets _status, and the same body goes out with every status, 404
            // included.
            _server = new LoopbackHttpServer(context => LoopbackHttpServer.RespondAsync(context,
                context.Request.Url!.AbsolutePath == "/api/v1/content/news" ? _status : 404, """
                {"items":[
                  {"id":7,"title":"Оновлення сервера","image_url":"https://cdn.example/news/7.png","detail_md":"# Що нового","updated_at":"2026-12-01T10:00:00Z"},
                  {"id":8,"title":"Турнір","image_url":null,"detail_md":"Щосуботи","updated_at":"2026-12-02T10:00:00Z"}]}
                """));
        }

        /// <summary>
        /// Each call makes a new service with its own client but the same cache folder, so a second
        /// instance can read what the first cached.
        /// </summary>
        private HttpNewsService Service() =>
            new(new HttpClient { BaseAddress = new Uri(_server.Url) }, new LocalContentCache(_cacheDir.Path));

        [Fact]
        public async Task News_is_mapped_and_served_from_the_cache_when_the_server_refuses()
        {
            var news = await Service().FetchAsync(CancellationToken.None);

            Assert.Equal(new[] { 7, 8 }, news.Select(n => n.Id));
            Assert.Equal("# Що нового", news[0].DetailMarkdown);
            // Item 8's JSON null image_url maps to a null ImageUrl.
            Assert.Null(news[1].ImageUrl);
            Assert.Contains("https://cdn.example/news/7.png", Helpers.NewsImageUrlConverter.Preloaded);

            // Unlike the info block, a 404 falls back to the cache too.
            _status = 404;
            var offline = Service();
            var cached = await offline.FetchAsync(CancellationToken.None);

            Assert.Equal(news.Select(n => n.Title), cached.Select(n => n.Title));
            // The fallback result is also exposed through LastResult as the same list object.
            Assert.Same(cached, offline.LastResult);
        }

        public void Dispose()
        {
            _server.Dispose();
            _cacheDir.Dispose();
        }
    }
}
