using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using Telredor.Patching;

namespace QuaneRa;

/// <summary>
/// The optional pictures of the news card. Each one is one HTTPS GET of an
/// address the catalog has provided and the shared parser validated; nothing
/// here is run or installed. Decoded result is cached and then reused
/// synchronously.
/// </summary>
internal sealed class NewsMedia : IDisposable
{
    public const int MaxBytes = 3 * 1024 * 1024;
    public const int MaxWidth = 1600;

    private readonly string folder;
    private readonly Image[] fallbacks;
    private readonly Dictionary<string, Image?> images = new(StringComparer.Ordinal);
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails the success check and no address is fetched
    /// that Allowed did not vet.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(15) };
    private readonly CancellationTokenSource lifetime = new();

    public event Action? Loaded;

    public NewsMedia(string folder, Image[] fallbacks)
    {
        this.folder = folder;
        this.fallbacks = fallbacks;
    }

    /// YouTube's thumbnail for a video id we already validated.
    public static string VideoThumbnail(string id) => "https://i.ytimg.com/vi/" + id + "/hqdefault.jpg";

    private static bool Allowed(string url)
        => LauncherNews.SafeImageLink(url)
        || (url.StartsWith("https://i.ytimg.com/vi/", StringComparison.Ordinal)
            && LauncherNews.SafeWebLink(url));

    /// <summary>The picture to use when the entry supplies none that works:
    /// branded, so the card is never empty and a missing banner is obvious.</summary>
    public Image Fallback(NewsEntry entry, int index)
    {
        var category = entry.Category.ToLowerInvariant();
        // Category words are tested in this order; any other category rotates through the
        // fallbacks by index.
        int chosen = category.Contains("launcher") ? 0
            : category.Contains("develop") ? 1
            : category.Contains("patch") ? 2
            : Math.Abs(index) % fallbacks.Length;
        return fallbacks[chosen];
    }

    public Image? Picture(NewsEntry entry, int index)
    {
        Image? image = Get(entry.Image);
        if (image is null)
        {
            var id = LauncherNews.YouTubeId(entry.Video);
            if (id is not null)
                image = Get(VideoThumbnail(id));
        }
        return image ?? Fallback(entry, index);
    }

    /// The picture for one post inside the expanded card. A post may carry its
    /// own image or a video of its own; an entry that has none still shows a
    /// branded one, so an empty panel never appears.
    public Image Item(MediaItem item, NewsEntry entry, int index)
    {
        if (item.VideoId is not null)
            return Get(VideoThumbnail(item.VideoId)) ?? Picture(entry, index);
        // A post's own image falls back by index alone, while a post's video falls back to the
        // entry's picture.
        return Get(item.ImageUrl) ?? fallbacks[Math.Abs(index) % fallbacks.Length];
    }

    /// Synchronous so the launcher's painter can call it: the cached copy, or
    /// null while the download is still running.
    public Image? Get(string? url)
    {
        if (url is null || !Allowed(url))
            return null;
        if (images.TryGetValue(url, out Image? image))
            return image;
        // The null entry marks the download as started, so repeated paints do not start it again;
        // a failed load stays null and is not retried.
        images[url] = null;
        _ = LoadAsync(url);
        return null;
    }

    private string CacheFile(string url)
        => Path.Combine(folder,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32].ToLowerInvariant() + ".img");

    private async Task LoadAsync(string url)
    {
        Image? image = null;
        try
        {
            string file = CacheFile(url);
            ReleaseFormat.AssertNoLinks(file);
            // A cached file larger than MaxBytes is ignored and the picture is downloaded again.
            byte[]? bytes = File.Exists(file) && new FileInfo(file).Length <= MaxBytes
                ? await File.ReadAllBytesAsync(file, lifetime.Token)
                : null;
            // Only downloaded bytes that also decode are written to the cache, so undecodable data
            // is never stored.
            bool fresh = bytes is null;
            bytes ??= await DownloadAsync(url);
            image = await Task.Run(() => Decode(bytes), lifetime.Token);
            if (fresh && image is not null)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    ReleaseFormat.AtomicWrite(file, bytes);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or InvalidDataException or OperationCanceledException or UnauthorizedAccessException or ArgumentException)
        {
        }

        // After Dispose the dictionary has been cleared, so a late result is released here instead
        // of being stored.
        if (lifetime.IsCancellationRequested)
        {
            image?.Dispose();
            return;
        }
        // Continuations resume on the caller's context, so when Get runs on the UI thread the
        // dictionary is only touched there.
        images[url] = image;
        if (image is not null)
            Loaded?.Invoke();
    }

    private async Task<byte[]> DownloadAsync(string url)
    {
        using HttpResponseMessage response = await http.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, lifetime.Token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
            throw new InvalidDataException("Not a picture.");
        // The declared length is only a shortcut; the loop below still counts bytes, because the
        // header may be absent or wrong.
        if (response.Content.Headers.ContentLength > MaxBytes)
            throw new InvalidDataException("Picture is too large.");
        using var source = await response.Content.ReadAsStreamAsync(lifetime.Token);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[16 * 1024];
        int n;
        while ((n = await source.ReadAsync(chunk, lifetime.Token)) > 0)
        {
            // Caps the body at MaxBytes, 3,145,728 bytes.
            if (buffer.Length + n > MaxBytes)
                throw new InvalidDataException("Picture is too large.");
            buffer.Write(chunk, 0, n);
        }
        return buffer.ToArray();
    }

    /// Decode and shrink once, so a large banner is not redone on every paint.
    private static Image? Decode(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            using var raw = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
            // Sides under 8 pixels or more than 40 million pixels are rejected before any
            // resampling.
            if (raw.Width < 8 || raw.Height < 8 || (long)raw.Width * raw.Height > 40_000_000)
                return null;
            int width = Math.Min(MaxWidth, raw.Width);
            // Keeps the aspect ratio, so 3200×1800 becomes 1600×900; at least one row remains for
            // very wide pictures.
            int height = Math.Max(1, (int)((long)raw.Height * width / raw.Width));
            var image = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using var graphics = Graphics.FromImage(image);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(raw, 0, 0, width, height);
            return image;
        }
        catch (Exception exception) when (exception is ArgumentException or OutOfMemoryException
            or System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }

    /// Drop cached copies the catalog no longer refers to.
    public void Prune(IEnumerable<string> wanted)
    {
        try
        {
            if (!Directory.Exists(folder))
                return;
            var keep = wanted.Where(Allowed).Select(u => Path.GetFileName(CacheFile(u)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.EnumerateFiles(folder, "*.img"))
                if (!keep.Contains(Path.GetFileName(file)))
                    File.Delete(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Dispose()
    {
        // Cancelling first makes loads still in flight discard their results.
        lifetime.Cancel();
        http.Dispose();
        foreach (Image? image in images.Values)
            image?.Dispose();
        images.Clear();
    }
}
