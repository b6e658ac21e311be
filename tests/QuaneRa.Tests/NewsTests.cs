using System.Net;
using System.Net.Sockets;
using System.Text;
using Telredor.Patching;

namespace QuaneRa.Tests;

/// <summary>LauncherNews: what Parse keeps, the three outcomes of LoadAsync against a loopback
/// feed, and the link rules.</summary>
public sealed class NewsTests : IDisposable
{
    private const string Feed = """
        {"version":1,"entries":[
          {"title":"Kept","date":"2025-05-14","category":"Patch","body":"One\n• two",
           "url":"https://telredor.example/news/1","image":"https://cdn.telredor.example/a.JPG",
           "images":["https://telredor.example/patcher/news/b.png","https://elsewhere.example/c.jpg"],
           "video":"https://youtu.be/Tq3rVd0mX2k"},
          {"title":"Stripped","date":"2025-05-01","url":"http://telredor.example/news/2",
           "image":"https://elsewhere.example/d.jpg","images":["https://telredor.example/e.gif"],
           "video":"https://vimeo.com/123456789"},
          {"date":"2025-04-01"},
          {"title":"No date"},
          {"title":"Short date","date":"2025-4-01"},
          {"title":"Other format","date":"01/04/2025"},
          "not an entry"
        ]}
        """;

    private readonly string folder = Path.Combine(Path.GetTempPath(), "quanera-news-" + Guid.NewGuid().ToString("N"));

    private string CachePath => Path.Combine(folder, "news-cache.json");

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void ParseDropsBadEntriesAndLeavesOutBadAddresses()
    {
        NewsFeed feed = LauncherNews.Parse(Encoding.UTF8.GetBytes(Feed));

        Assert.Equal(["Kept", "Stripped"], feed.Entries.Select(e => e.Title));
        Assert.Equal(new NewsEntry("Kept", "2025-05-14", "Patch", "One\n• two", "https://telredor.example/news/1",
            "https://cdn.telredor.example/a.JPG", null, "https://youtu.be/Tq3rVd0mX2k"), feed.Entries[0] with { Images = null });
        Assert.Equal(["https://telredor.example/patcher/news/b.png"], feed.Entries[0].Images!);
        Assert.Equal(new NewsEntry("Stripped", "2025-05-01", "", ""), feed.Entries[1]);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("""{"version":2,"entries":[]}""")]
    public void ParseRefusesOtherFiles(string text)
    {
        Assert.Throws<InvalidDataException>(() => LauncherNews.Parse(Encoding.UTF8.GetBytes(text)));
    }

    [Fact]
    public async Task FreshLoadIsReturnedAndCached()
    {
        NewsResult result = await LoadFrom(200, Feed);

        Assert.Null(result.Error);
        Assert.False(result.FromCache);
        Assert.Equal(2, result.Feed.Entries.Count);
        Assert.Equal(Feed, File.ReadAllText(CachePath));
    }

    [Fact]
    public async Task FailedLoadFallsBackToTheCache()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(CachePath, Feed);

        NewsResult result = await LoadFrom(500, "");

        Assert.True(result.FromCache);
        Assert.IsType<HttpRequestException>(result.Error);
        Assert.Equal(["Kept", "Stripped"], result.Feed.Entries.Select(e => e.Title));
    }

    [Fact]
    public async Task UnreadableFeedWithoutCacheGivesAnEmptyFeed()
    {
        NewsResult result = await LoadFrom(200, "<html>maintenance</html>");

        Assert.False(result.FromCache);
        Assert.IsType<InvalidDataException>(result.Error);
        Assert.Empty(result.Feed.Entries);
        Assert.False(File.Exists(CachePath));
    }

    [Theory]
    [InlineData("https://m.youtube.com/watch?feature=share&v=Tq3rVd0mX2k", "Tq3rVd0mX2k")]
    [InlineData("https://youtu.be/Tq3rVd0m_2-", "Tq3rVd0m_2-")]
    [InlineData("https://www.youtube-nocookie.com/embed/Tq3rVd0mX2k?rel=0", "Tq3rVd0mX2k")]
    [InlineData("http://www.youtube.com/watch?v=Tq3rVd0mX2k", null)]
    [InlineData("https://www.youtube.com/watch?v=Tq3rVd0mX2", null)]
    [InlineData("https://www.youtube.com/watch?v=Tq3rVd0mX2k%22", null)]
    [InlineData("https://youtube.com.evil.example/watch?v=Tq3rVd0mX2k", null)]
    [InlineData("https://youtu.be/embed/Tq3rVd0mX2k", null)]
    [InlineData(null, null)]
    public void YouTubeIdReadsOnlyKnownVideoAddresses(string? address, string? id)
    {
        Assert.Equal(id, LauncherNews.YouTubeId(address));
    }

    [Theory]
    [InlineData("https://telredor.example/news/1", true)]
    [InlineData("http://telredor.example/news/1", false)]
    [InlineData("https://user:secret@telredor.example/", false)]
    [InlineData("/news/1", false)]
    public void SafeWebLinkTakesOnlyPlainHttps(string address, bool safe)
    {
        Assert.Equal(safe, LauncherNews.SafeWebLink(address));
    }

    [Theory]
    [InlineData("https://telredor.example/patcher/news/a.jpg", true)]
    [InlineData("https://cdn.telredor.example/a.PNG", true)]
    [InlineData("https://telredor.example/a.jpeg?size=2", true)]
    [InlineData("https://eviltelredor.example/a.jpg", false)]
    [InlineData("http://telredor.example/a.jpg", false)]
    [InlineData("https://telredor.example/a.gif", false)]
    public void SafeImageLinkTakesPicturesOfThePublisher(string address, bool safe)
    {
        Assert.Equal(safe, LauncherNews.SafeImageLink(address));
    }

    /// <summary>Serves one reply on a loopback port and loads the feed from it.</summary>
    private async Task<NewsResult> LoadFrom(int status, string body)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task serve = Task.Run(async () =>
        {
            HttpListenerContext context = await listener.GetContextAsync();
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Close();
        });
        NewsResult result = await LauncherNews.LoadAsync(
            new Uri($"http://127.0.0.1:{port}/patcher/changelogs.json"), CachePath, CancellationToken.None);
        await serve;
        return result;
    }
}
