using System.Globalization;
using System.Text.Json;

namespace Telredor.Patching;

/// <summary>One article of the news feed, as LauncherNews.Parse let it through: Date is exactly
/// yyyy-MM-dd and every address left in it passed its link rule.</summary>
public sealed record NewsEntry(string Title, string Date, string Category, string Body,
    string? Url = null, string? Image = null, List<string>? Images = null, string? Video = null);

/// <summary>The articles of changelogs.json, in the feed's order.</summary>
public sealed record NewsFeed(int Version, List<NewsEntry> Entries);

/// <summary>What LoadAsync could show. Error is null only on a fresh load; FromCache says the
/// articles are the last fresh load's.</summary>
public sealed record NewsResult(NewsFeed Feed, bool FromCache, Exception? Error);

/// <summary>
/// Loads and validates the publisher's changelogs.json:
/// {"version":1,"entries":[{"title","date","category","body","url","image","images":[...],"video"}]}.
/// </summary>
public static class LauncherNews
{
    public const int Version = 1;
    private const string PublisherHost = "telredor.example";
    private static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Reads a feed. A bad article is dropped and a bad address is left out of its article, so one
    /// mistake in the feed does not hide the rest; a file that is not the format throws
    /// InvalidDataException.
    /// </summary>
    public static NewsFeed Parse(byte[] bytes)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int number)
                || number != Version
                || !root.TryGetProperty("entries", out JsonElement entries)
                || entries.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Not a version " + Version + " news feed.");
            var feed = new NewsFeed(Version, []);
            foreach (JsonElement item in entries.EnumerateArray())
                if (Entry(item) is { } entry) feed.Entries.Add(entry);
            return feed;
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("The news feed is not JSON.", error);
        }
    }

    private static NewsEntry? Entry(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        string? title = Text(item, "title");
        string? date = Text(item, "date");
        // DisplayArticle parses the date with exactly this format, so anything else would throw
        // there.
        if (string.IsNullOrWhiteSpace(title) || date is null
            || !DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return null;
        List<string>? images = item.TryGetProperty("images", out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!).Where(SafeImageLink).ToList()
            : null;
        return new NewsEntry(title!, date, Text(item, "category") ?? "", Text(item, "body") ?? "",
            Text(item, "url") is { } url && SafeWebLink(url) ? url : null,
            Text(item, "image") is { } image && SafeImageLink(image) ? image : null,
            images is { Count: > 0 } ? images : null,
            Text(item, "video") is { } video && YouTubeId(video) is not null ? video : null);
    }

    private static string? Text(JsonElement item, string name)
        => item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// One GET of the feed. A fresh feed replaces the cache; when the GET or the file fails, the
    /// cached feed (or an empty one) comes back with the error. Only the caller's token cancels.
    /// </summary>
    public static async Task<NewsResult> LoadAsync(Uri feed, string cachePath, CancellationToken token)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeLimit };
            using HttpResponseMessage response = await http.GetAsync(feed, token);
            response.EnsureSuccessStatusCode();
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            NewsFeed fresh = Parse(bytes);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cachePath))!);
                ReleaseFormat.AtomicWrite(cachePath, bytes);
            }
            // The fresh articles still show; the next offline start has the older cache, or none.
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { }
            return new NewsResult(fresh, false, null);
        }
        catch (Exception error) when (error is not OperationCanceledException || !token.IsCancellationRequested)
        {
            // HttpClient reports its time limit as a cancellation, which the caller would take for
            // its own and show nothing.
            if (error is OperationCanceledException)
                error = new TimeoutException("The news feed did not answer in time.", error);
            try
            {
                ReleaseFormat.AssertNoLinks(cachePath);
                return new NewsResult(Parse(File.ReadAllBytes(cachePath)), true, error);
            }
            catch (Exception cache) when (cache is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return new NewsResult(new NewsFeed(Version, []), false, error);
            }
        }
    }

    /// <summary>The 11-character id of a YouTube watch, youtu.be, embed or nocookie address; null
    /// for anything else, so only a known video reaches the player and the thumbnail host.</summary>
    public static string? YouTubeId(string? address)
    {
        if (address is null || !SafeWebLink(address)) return null;
        var uri = new Uri(address);
        string[] path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string? id = uri.Host switch
        {
            "youtube.com" or "www.youtube.com" or "m.youtube.com" when path is ["watch"] => uri.Query.TrimStart('?')
                .Split('&').FirstOrDefault(p => p.StartsWith("v=", StringComparison.Ordinal))?.Substring(2),
            "youtube.com" or "www.youtube.com" or "m.youtube.com" or "youtube-nocookie.com" or "www.youtube-nocookie.com"
                when path is ["embed", var embedded] => embedded,
            "youtu.be" when path is [var shortened] => shortened,
            _ => null,
        };
        return id is { Length: 11 } && id.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '_')
            ? id : null;
    }

    /// <summary>An absolute https address with a host and no user name or password: the only
    /// kind the launcher opens, navigates to or fetches.</summary>
    public static bool SafeWebLink(string address)
        => Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length > 0 && uri.UserInfo.Length == 0;

    /// <summary>A picture the launcher downloads: a png or jpeg on the publisher's own host or a
    /// name under it.</summary>
    public static bool SafeImageLink(string address)
    {
        if (!SafeWebLink(address)) return false;
        var uri = new Uri(address);
        string path = uri.AbsolutePath.ToLowerInvariant();
        return (uri.Host == PublisherHost || uri.Host.EndsWith("." + PublisherHost, StringComparison.Ordinal))
            && (path.EndsWith(".png", StringComparison.Ordinal) || path.EndsWith(".jpg", StringComparison.Ordinal)
                || path.EndsWith(".jpeg", StringComparison.Ordinal));
    }
}
