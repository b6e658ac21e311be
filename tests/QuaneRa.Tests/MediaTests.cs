using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Telredor.Patching;

namespace QuaneRa.Tests;

/// <summary>The news pictures and the video player, through the classes the window uses.</summary>
public class MediaTests
{
    [Fact]
    public async Task CachedPictureIsDecodedShrunkAndPrunedWhenNoLongerWanted()
    {
        string folder = Path.Combine(Path.GetTempPath(), "quanera-media-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        const string url = "https://telredor.example/patcher/news/wide.png";
        // NewsMedia names its cache file by the address's hash, as a fresh download would have.
        using var sha = SHA256.Create();
        string name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "").Substring(0, 32);
        string cached = Path.Combine(folder, name.ToLowerInvariant() + ".img");
        using (var wide = new Bitmap(3200, 200)) wide.Save(cached, ImageFormat.Png);
        Image[] fallbacks = [new Bitmap(8, 8), new Bitmap(8, 8), new Bitmap(8, 8)];
        using var media = new NewsMedia(folder, fallbacks);
        var loaded = new TaskCompletionSource<bool>();
        media.Loaded += () => loaded.TrySetResult(true);

        Assert.Null(media.Get(url));
        Assert.Same(loaded.Task, await Task.WhenAny(loaded.Task, Task.Delay(10_000)));
        Image picture = media.Get(url)!;
        Assert.Equal(new Size(NewsMedia.MaxWidth, 100), picture.Size);
        // An entry whose picture is not on offer gets the branded one of its category.
        Assert.Same(fallbacks[1], media.Picture(new NewsEntry("Diary", "2025-06-02", "Development", "", Image: "https://elsewhere.example/a.png"), 0));

        media.Prune([url]);
        Assert.True(File.Exists(cached));
        media.Prune([]);
        Assert.False(File.Exists(cached));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task VideoThatCannotPlayHereFallsBackWithItsId()
    {
        string folder = Path.Combine(Path.GetTempPath(), "quanera-video-" + Guid.NewGuid().ToString("N"));
        string? fallback = null;
        using var parent = new Control();
        using var player = new VideoPlayer(parent, folder, _ => { });
        player.Fallback += id => fallback = id;

        await player.PlayAsync("Tq3rVd0mX2k", new Rectangle(0, 0, 384, 216), 8);

        // Under Mono no WebView2 environment can be made, so the window opens the watch page.
        Assert.Equal("Tq3rVd0mX2k", fallback);
        Assert.False(player.Playing);
        Assert.NotNull(player.LastError);
    }
}
