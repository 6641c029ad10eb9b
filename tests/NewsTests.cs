/*
 * Tests for LauncherNews: loading a news feed over HTTP with a file cache to fall back on, the
 * rules Parse enforces on each entry, and extracting video ids from links. Entry builds an
 * anonymous object whose lower-case property names become the JSON field names. Feed wraps the
 * entries as a format 1 document. The load test runs in stages on one server and cache, so later
 * stages depend on the cache the first one writes.
 */
namespace Telredor.Patching.Tests;

using System.Text.Json;

public class NewsTests
{
    /// <summary>
    /// Optional fields left null are serialized as JSON null, not left out.
    /// </summary>
    private static object Entry(string id, string title = "Patch notes", string date = "2026-12-01", string url = null,
        string image = null, string video = null)
        => new { id, title, date, category = "update", body = "Text", url, image, video };

    private static byte[] Feed(params object[] entries) => JsonSerializer.SerializeToUtf8Bytes(new { format = 1, entries });

    [Fact]
    public async Task LoadCachesTheFeedAndFallsBackToTheCache()
    {
        string folder = Fixture.Folder(), cache = Path.Combine(Fixture.Folder(), "news.json");
        File.WriteAllBytes(Path.Combine(folder, "news.json"), Feed(Entry("a"),
            Entry("b", url: "https://telredor.example/b", image: "https://cdn.telredor.example/b.png", video: "https://youtu.be/dQw4w9WgXcQ")));
        var server = new FeedServer(folder);
        Uri news = new(server.Url, "news.json");

        // A successful fetch reports no error and writes the cache file.
        NewsResult loaded = await LauncherNews.LoadAsync(news, cache, allowLoopbackHttp: true);
        Assert.False(loaded.FromCache);
        Assert.Null(loaded.Error);
        Assert.Equal(["a", "b"], loaded.Feed.Entries.Select(e => e.Id));
        Assert.True(File.Exists(cache));

        // Format 2 is refused. The result carries the error text together with the two cached
        // entries, not an exception.
        File.WriteAllText(Path.Combine(folder, "news.json"), "{\"format\":2,\"entries\":[]}");
        NewsResult invalid = await LauncherNews.LoadAsync(news, cache, allowLoopbackHttp: true);
        Assert.True(invalid.FromCache);
        Assert.Equal("Unsupported news feed.", invalid.Error);
        Assert.Equal(2, invalid.Feed.Entries.Count);

        // With the server disposed the request fails. The cached entries are still returned along
        // with an error.
        server.Dispose();
        NewsResult offline = await LauncherNews.LoadAsync(news, cache, allowLoopbackHttp: true);
        Assert.True(offline.FromCache);
        Assert.NotNull(offline.Error);
        Assert.Equal(2, offline.Feed.Entries.Count);

        // With no server and no cache file, loading still returns rather than throws: an empty
        // format 1 feed plus an error.
        NewsResult empty = await LauncherNews.LoadAsync(news, Path.Combine(folder, "none.json"), allowLoopbackHttp: true);
        Assert.False(empty.FromCache);
        Assert.NotNull(empty.Error);
        Assert.Equal(1, empty.Feed.Format);
        Assert.Empty(empty.Feed.Entries);

        // Without allowLoopbackHttp the plain HTTP URL is reported as an error, not thrown.
        Assert.Equal("News requires HTTPS.", (await LauncherNews.LoadAsync(news, cache)).Error);
        // Cancellation is the exception case: a cancelled token throws rather than being turned
        // into an error.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LauncherNews.LoadAsync(news, cache, new CancellationToken(true), true));
    }

    [Fact]
    public void ParseRefusesEntriesThatBreakTheRules()
    {
        Assert.Single(LauncherNews.Parse(Feed(Entry("a"))).Entries);
        // In order: a null title, duplicate ids, a date not in year-month-day form, a plain HTTP
        // link, images on another host or on a host that only shares the allowed name's ending, a
        // video on another service, 31 entries, and padding that pushes the document past
        // MaxBytes.
        byte[][] bad =
        [
            Feed(Entry("a", title: null)),
            Feed(Entry("a"), Entry("a")),
            Feed(Entry("a", date: "01/12/2026")),
            Feed(Entry("a", url: "http://telredor.example/a")),
            Feed(Entry("a", image: "https://elsewhere.example/a.png")),
            Feed(Entry("a", image: "https://xtelredor.example/a.png")),
            Feed(Entry("a", video: "https://vimeo.com/12345678901")),
            Feed(Enumerable.Range(0, 31).Select(i => Entry("id" + i)).ToArray()),
            JsonSerializer.SerializeToUtf8Bytes(new { format = 1, entries = new[] { Entry("a") }, padding = new string('x', LauncherNews.MaxBytes) }),
        ];
        foreach (byte[] feed in bad)
        {
            Assert.Throws<InvalidDataException>(() => LauncherNews.Parse(feed));
        }
    }

    [Fact]
    public void YouTubeIdsComeOnlyFromVideoLinks()
    {
        // Accepted shapes: the short host, watch with v as a later query parameter, embed, shorts,
        // and live on the m subdomain.
        foreach (string link in new[] { "https://youtu.be/dQw4w9WgXcQ", "https://www.youtube.com/watch?list=x&v=dQw4w9WgXcQ",
            "https://www.youtube.com/embed/dQw4w9WgXcQ", "https://youtube.com/shorts/dQw4w9WgXcQ", "https://m.youtube.com/live/dQw4w9WgXcQ" })
        {
            Assert.Equal("dQw4w9WgXcQ", LauncherNews.YouTubeId(link));
        }
        // Refused: an id too short, plain HTTP, a non-default port, another host, a character not
        // allowed in an id, and null.
        foreach (string link in new[] { "https://youtu.be/abc", "http://youtu.be/dQw4w9WgXcQ", "https://youtu.be:8443/dQw4w9WgXcQ",
            "https://evil.example/watch?v=dQw4w9WgXcQ", "https://www.youtube.com/watch?v=dQw4w9WgX<Q", null })
        {
            Assert.Null(LauncherNews.YouTubeId(link));
        }
    }
}
