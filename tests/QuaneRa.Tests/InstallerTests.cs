/*
 * Drives Installer end to end against a Loopback feed: each test publishes signed releases, runs
 * updates, and checks installed files, progress reports and which feed paths were requested. The
 * per-path request counts are how most tests prove what was fetched; for example, one fetch of a
 * file means it was downloaded once across every update the test ran. Pausing and timeouts come
 * from a synchronous progress callback and from the feed's Stalled path. Each test gets its own
 * instance, so a fresh feed, port and temporary install root.
 */
using System.Security.Cryptography;
using Telredor.Patching;

namespace QuaneRa.Tests;

public sealed class InstallerTests : IDisposable
{
    private readonly Loopback feed = new();
    /// <summary>
    /// Sizes are fixed but contents are random per run, so the three files always have distinct
    /// hashes and distinct feed paths.
    /// </summary>
    private readonly byte[] game = Loopback.Noise(1000);
    private readonly byte[] world = Loopback.Noise(300_000);
    private readonly byte[] sounds = Loopback.Noise(200_000);

    public void Dispose() => feed.Dispose();

    /// <summary>
    /// A new dictionary on each call, so a test can publish the same first release more than once.
    /// </summary>
    private Dictionary<string, byte[]> First() => new() { ["Game.exe"] = game, ["data/world.pak"] = world, ["data/sounds.pak"] = sounds };

    /// <summary>
    /// Turns a manifest path with '/' into the file's place under the install root.
    /// </summary>
    private string Installed(string path) => Path.Combine(feed.Root, path.Replace('/', Path.DirectorySeparatorChar));

    [Fact]
    public async Task InstallsFromNothingThroughEveryPhaseAndThenFetchesNothing()
    {
        feed.Publish(1, "1.0.0", First());
        using Installer installer = feed.Installer();
        // Before any update there is no installed record.
        Assert.Null(installer.Current());
        var reports = new List<UpdateProgress>();

        Installation installation = await installer.UpdateAsync(false, new Reports(reports.Add), CancellationToken.None);

        // Distinct keeps the order of first appearance, so this also requires the phases to begin
        // in exactly this order.
        Assert.Equal([UpdatePhase.Connecting, UpdatePhase.Scanning, UpdatePhase.Downloading, UpdatePhase.Installing, UpdatePhase.UpToDate],
            reports.Select(r => r.Phase).Distinct());
        UpdateProgress downloaded = reports.Last(r => r.Phase == UpdatePhase.Downloading);
        // All three files are downloaded: 1,000 + 300,000 + 200,000 = 501,000 bytes.
        Assert.Equal(301_000 + 200_000, downloaded.DownloadedBytes);
        Assert.Equal(downloaded.DownloadBytes, downloaded.DownloadedBytes);
        Assert.Equal(world, File.ReadAllBytes(Installed("data/world.pak")));
        Assert.Equal(Installed("Game.exe"), installation.Executable);
        Assert.Equal("1.0.0", installer.Current()?.Manifest.Release.Version);

        feed.Requests.Clear();
        await installer.UpdateAsync(false, null, CancellationToken.None);
        // With nothing changed, the second update only reads the manifest and its signature and
        // fetches no file.
        Assert.Equal(["/patcher/game/manifest.json", "/patcher/game/manifest.sig"], feed.Requests.Keys.OrderBy(k => k));
    }

    [Fact]
    public async Task NextReleaseFetchesOnlyWhatChangedAndRemovesWhatItDropped()
    {
        feed.Publish(1, "1.0.0", First());
        using Installer installer = feed.Installer();
        await installer.UpdateAsync(false, null, CancellationToken.None);
        byte[] changed = Loopback.Noise(world.Length), music = Loopback.Noise(5000);
        // Game.exe is unchanged, world.pak changes, sounds.pak is dropped and music.pak is new.
        feed.Publish(2, "1.1.0", new() { ["Game.exe"] = game, ["data/world.pak"] = changed, ["data/music.pak"] = music });
        feed.Requests.Clear();

        await installer.UpdateAsync(false, null, CancellationToken.None);

        // Manifest, signature, the changed world.pak and the new music.pak; the unchanged Game.exe
        // is not fetched again.
        Assert.Equal(4, feed.Requests.Count);
        Assert.Equal(1, feed.Fetches(changed));
        Assert.Equal(1, feed.Fetches(music));
        Assert.Equal(changed, File.ReadAllBytes(Installed("data/world.pak")));
        Assert.True(File.Exists(Installed("data/music.pak")));
        Assert.False(File.Exists(Installed("data/sounds.pak")));
        // Checks that no moved-aside copies of replaced files remain anywhere under the root.
        Assert.Empty(Directory.GetFiles(feed.Root, "*.old", SearchOption.AllDirectories));
        Assert.Equal("1.1.0", installer.Current()?.Manifest.Release.Version);
    }

    [Fact]
    public async Task PauseKeepsWholeStagedFilesSoResumeFetchesOnlyTheRest()
    {
        feed.Publish(1, "1.0.0", First());
        using Installer installer = feed.Installer();
        using var pause = new CancellationTokenSource();
        // Pauses once the first downloads are whole and data/sounds.pak has begun.
        var pausing = new Reports(r => { if (r.Phase == UpdatePhase.Downloading && r.DownloadedBytes > game.Length + world.Length) pause.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.UpdateAsync(false, pausing, pause.Token));
        // A paused update installs nothing, so there is still no installed record.
        Assert.Null(installer.Current());
        await installer.UpdateAsync(false, null, CancellationToken.None);

        Assert.Equal(1, feed.Fetches(world));
        // Once before the pause and once on resume, while world.pak is reused from staging and
        // fetched only once.
        Assert.Equal(2, feed.Fetches(sounds));
        Assert.Equal(sounds, File.ReadAllBytes(Installed("data/sounds.pak")));
        // A finished install leaves no staging folder behind.
        Assert.False(Directory.Exists(Path.Combine(feed.Root, ".release", "staging")));
    }

    [Fact]
    public async Task AFailureKeepsWholeStagedFilesSoRetryFetchesOnlyTheRest()
    {
        feed.Publish(1, "1.0.0", First());
        using Installer installer = feed.Installer();
        // data/sounds.pak, fetched last, never answers once its partial file is made.
        feed.Stalled = "/patcher/game/files/" + Loopback.Hash(sounds);
        // A short timeout so the stalled request fails quickly; it surfaces as TimeoutException,
        // not as cancellation.
        installer.RequestTimeout = TimeSpan.FromMilliseconds(300);
        await Assert.ThrowsAsync<TimeoutException>(() => installer.UpdateAsync(false, null, CancellationToken.None));

        installer.Clean(true);
        string staging = Path.Combine(feed.Root, ".release", "staging");
        // Staging files are named by hash; only the two whole files remain, not the partial
        // sounds.pak.
        Assert.Equal(new[] { Loopback.Hash(game), Loopback.Hash(world) }.OrderBy(h => h),
            Directory.GetFiles(staging).Select(Path.GetFileName).OrderBy(h => h));
        feed.Stalled = null;
        await installer.UpdateAsync(false, null, CancellationToken.None);

        Assert.Equal(1, feed.Fetches(world));
        Assert.Equal(2, feed.Fetches(sounds));
        Assert.Equal(sounds, File.ReadAllBytes(Installed("data/sounds.pak")));
        Assert.False(Directory.Exists(staging));
    }

    [Fact]
    public async Task RepairFindsAFileChangedAtTheSameSizeAndReplacesIt()
    {
        feed.Publish(1, "1.0.0", First());
        using Installer installer = feed.Installer();
        await installer.UpdateAsync(false, null, CancellationToken.None);
        // Same size, different bytes, so only a full hash can notice the change.
        File.WriteAllBytes(Installed("data/world.pak"), Loopback.Noise(world.Length));

        // The first argument asks for a repair, which finds the changed file.
        await installer.UpdateAsync(true, null, CancellationToken.None);

        // The first install and the repair each fetched world.pak once; sounds.pak was left alone.
        Assert.Equal(2, feed.Fetches(world));
        Assert.Equal(1, feed.Fetches(sounds));
        Assert.Equal(world, File.ReadAllBytes(Installed("data/world.pak")));
    }

    [Fact]
    public async Task PlayInstalledChecksSizesQuicklyAndHashesInFull()
    {
        feed.Publish(1, "1.0.0", First());
        using Installer installer = feed.Installer();
        Installation installation = await installer.UpdateAsync(false, null, CancellationToken.None);
        Assert.True(await Installer.IsIntactAsync(installation, true, CancellationToken.None));

        File.WriteAllBytes(Installed("data/world.pak"), Loopback.Noise(world.Length));
        // The quick check compares sizes only, so a same-size change still passes; the full check
        // hashes and fails.
        Assert.True(await Installer.IsIntactAsync(installation, false, CancellationToken.None));
        Assert.False(await Installer.IsIntactAsync(installation, true, CancellationToken.None));

        File.Delete(Installed("data/sounds.pak"));
        // A missing file fails even the quick check.
        Assert.False(await Installer.IsIntactAsync(installation, false, CancellationToken.None));
    }

    [Fact]
    public async Task LatestOffersOnlyAReleaseNewerThanTheInstalledOne()
    {
        feed.Publish(1, "0.7.1", First());
        using Installer installer = feed.Installer();
        Assert.Equal("0.7.1", (await installer.LatestAsync(CancellationToken.None)).Manifest.Release.Version);
        await installer.UpdateAsync(false, null, CancellationToken.None);

        // The feed's release has the same sequence as the installed one, so nothing newer is
        // offered.
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.LatestAsync(CancellationToken.None));

        feed.Publish(2, "0.7.2", First());
        VerifiedRelease newer = await installer.LatestAsync(CancellationToken.None);
        Assert.Equal("0.7.2", newer.Manifest.Release.Version);
        // Publish marks only .exe paths as executable, so Game.exe is the only one.
        Assert.Equal(["Game.exe"], new ReleaseFormat(newer.Manifest).Executables);
    }

    [Fact]
    public void VersionOfComparesTheFileNameWithoutFolderOrExtensionInAnyCase()
    {
        Assert.Equal(ReleaseFormat.VersionOf("/home/player/.local/share/Telredor/Launcher/QUANERA.exe"), ReleaseFormat.VersionOf("QuaneRa.exe"));
        // Different program names never compare equal, whatever their folders.
        Assert.NotEqual(ReleaseFormat.VersionOf("bin/Telredor.exe"), ReleaseFormat.VersionOf("QuaneRa.exe"));
        Assert.Null(ReleaseFormat.VersionOf(null));
    }

    [Fact]
    public async Task RemoveOldDeletesWhatASelfUpdateMovedAside()
    {
        Directory.CreateDirectory(feed.Folder);
        foreach (string name in new[] { "QuaneRa.exe", "QuaneRa.exe.old", "System.Memory.dll.old" })
            File.WriteAllText(Path.Combine(feed.Folder, name), name);

        await SelfUpdate.RemoveOldAsync(Path.Combine(feed.Folder, "QuaneRa.exe"));

        // The launcher itself stays; every *.old file beside it is gone.
        Assert.Equal(["QuaneRa.exe"], Directory.GetFiles(feed.Folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task RefusesABadSignatureAnOlderReleaseAndAPathOutsideTheRoot()
    {
        feed.Publish(2, "1.1.0", First());
        using Installer installer = feed.Installer();
        await installer.UpdateAsync(false, null, CancellationToken.None);

        feed.Publish(3, "1.2.0", First(), badSignature: true);
        // Publish flips one bit of the signature, so the signature check refuses the manifest
        // before anything is read.
        await Assert.ThrowsAsync<CryptographicException>(() => installer.UpdateAsync(false, null, CancellationToken.None));

        feed.Publish(1, "1.0.0", First());
        // Sequence 1 is below the installed 2, so it is refused as older even though it is
        // correctly signed.
        var older = await Assert.ThrowsAsync<InvalidDataException>(() => installer.UpdateAsync(false, null, CancellationToken.None));
        Assert.StartsWith("The server offered an older", older.Message);

        // Correctly signed, but "../" fails the manifest's path rule.
        feed.Publish(3, "1.2.0", new() { ["Game.exe"] = game, ["../escape.pak"] = sounds });
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.UpdateAsync(false, null, CancellationToken.None));
        // The escaped file would land in the parent of the root; nothing was written there.
        Assert.False(File.Exists(Path.Combine(feed.Folder, "escape.pak")));
        // None of the three refused releases replaced the installed one.
        Assert.Equal("1.1.0", installer.Current()?.Manifest.Release.Version);
    }

    [Fact]
    public async Task TellsAFailedRequestFromOneThatRanOutOfTime()
    {
        using Installer installer = feed.Installer();
        // Nothing is published yet, so the manifest request gets a 404 and fails as
        // HttpRequestException, not as a timeout.
        await Assert.ThrowsAsync<HttpRequestException>(() => installer.UpdateAsync(false, null, CancellationToken.None));

        feed.Publish(1, "1.0.0", First());
        feed.Stalled = "/patcher/game/manifest.json";
        installer.RequestTimeout = TimeSpan.FromMilliseconds(300);
        await Assert.ThrowsAsync<TimeoutException>(() => installer.UpdateAsync(false, null, CancellationToken.None));
    }

    [Fact]
    public void NothingIsWrittenThroughALinkedFolder()
    {
        string outside = Path.Combine(feed.Folder, "outside"), linked = Path.Combine(feed.Folder, "linked");
        Directory.CreateDirectory(outside);
        // Makes a symbolic link with the system's ln, so this test needs a system that has it.
        using (var link = System.Diagnostics.Process.Start("ln", $"-s \"{outside}\" \"{linked}\"")) link.WaitForExit();

        // Not an IOException, so the window's log and the caches let it through rather than swallow it.
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.AtomicWrite(Path.Combine(linked, "launcher.log"), [1]));
        // The refusal comes before the temporary file is written, so nothing reaches the link's
        // target.
        Assert.Empty(Directory.GetFiles(outside));
        // The same write straight into the real folder goes through without a throw.
        ReleaseFormat.AtomicWrite(Path.Combine(outside, "launcher.log"), [1]);
    }

    /// <summary>Reports on the installer's own thread, so a test can pause at an exact point.</summary>
    private sealed class Reports(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Calls straight through with no synchronization context, so the callback runs before the
        /// installer goes on.
        /// </summary>
        public void Report(UpdateProgress value) => report(value);
    }
}
