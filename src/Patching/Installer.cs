using System.Security.Cryptography;

namespace Telredor.Patching;

/// <summary>
/// Installs one channel of the feed into a root folder and keeps it current. The channel is the
/// root folder's name in lower case (".../Telredor/Game" reads "&lt;feed&gt;game/"), where the feed
/// holds manifest.json, manifest.sig (RSA PKCS#1 v1.5 with SHA-256 over manifest.json's exact
/// bytes) and every file as files/&lt;sha256&gt;. The installed manifest and its signature are kept
/// in the root's .release folder, beside the staging folder of unfinished updates.
/// </summary>
public sealed class Installer : IDisposable
{
    private readonly string root;
    private readonly string record;
    private readonly string staging;
    private readonly Uri channel;
    private readonly RSA key;
    private readonly bool allowDowngrade;
    // The client's own time limit would end a long download that is still moving, and would
    // surface as a cancellation; GetAsync keeps its own limit per read instead.
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public Installer(string root, Uri feed, string publicKeyPem, bool allowDowngrade)
    {
        this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        record = Path.Combine(this.root, ReleaseFormat.RecordFolder);
        staging = Path.Combine(record, "staging");
        channel = new Uri(feed, Path.GetFileName(this.root).ToLowerInvariant() + "/");
        key = ReleaseFormat.ReadKey(publicKeyPem);
        this.allowDowngrade = allowDowngrade;
    }

    /// <summary>How long one request may go without an answer or a byte before it times out.</summary>
    internal TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    private string RecordManifest => Path.Combine(record, "manifest.json");

    private string RecordSignature => Path.Combine(record, "manifest.sig");

    /// <summary>The installed release read back from the root and checked against the key, or null.</summary>
    public Installation? Current()
    {
        ReleaseFormat.AssertNoLinks(RecordManifest);
        if (!File.Exists(RecordManifest) || !File.Exists(RecordSignature)) return null;
        VerifiedRelease release;
        // A record that fails the check counts as nothing installed, so the next update rewrites
        // it instead of being refused by it forever.
        try { release = new VerifiedRelease(File.ReadAllBytes(RecordManifest), File.ReadAllBytes(RecordSignature), key); }
        catch (Exception error) when (error is CryptographicException or InvalidDataException) { return null; }
        return new Installation(root, release.Manifest);
    }

    /// <summary>The channel's release when it is newer than the installed one; otherwise throws.</summary>
    public async Task<VerifiedRelease> LatestAsync(CancellationToken token)
    {
        ReleaseManifest? installed = Current()?.Manifest;
        VerifiedRelease release = await FetchAsync(installed, token);
        // Without this a launcher that restarts into the release it installed would install it
        // again and restart forever.
        if (installed is not null && release.Manifest.Release.Sequence <= installed.Release.Sequence)
            throw new InvalidOperationException("The installed release is the latest.");
        return release;
    }

    /// <summary>
    /// Brings the root to the channel's release: scans the installed files, fetches what is
    /// missing or differs into the staging folder, moves it into place, removes what the release
    /// dropped and records the release. With verify (the repair) every file is hashed.
    /// </summary>
    public async Task<Installation> UpdateAsync(bool verify, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        progress?.Report(new UpdateProgress { Phase = UpdatePhase.Connecting });
        ReleaseManifest? previous = Current()?.Manifest;
        VerifiedRelease release = await FetchAsync(previous, token);
        IReadOnlyList<ReleaseFile> files = release.Manifest.Files;

        // A file of the right size whose hash the installed record already vouches for is taken
        // as it is; any other is hashed, and with verify every one is, to find damage.
        var recorded = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (ReleaseFile file in previous?.Files ?? []) recorded[file.Path] = file.Sha256;
        long total = files.Sum(f => f.Size), scanned = 0;
        void Scanned(long bytes) => progress?.Report(new UpdateProgress
            { Phase = UpdatePhase.Scanning, CompletedBytes = scanned += bytes, TotalBytes = total });
        Scanned(0);
        var missing = new List<ReleaseFile>();
        foreach (ReleaseFile file in files)
        {
            string target = ReleaseFormat.Place(root, file.Path);
            long before = scanned;
            bool current = File.Exists(target) && new FileInfo(target).Length == file.Size
                && ((!verify && recorded.TryGetValue(file.Path, out string? hash) && hash == file.Sha256)
                    || await HashAsync(target, Scanned, token) == file.Sha256);
            if (!current) missing.Add(file);
            // A file counts whole once decided, whether it was hashed, partly hashed or skipped.
            Scanned(before + file.Size - scanned);
        }

        // Staged files are named by their hash, so what was fetched before a pause is not fetched
        // again, and paths with the same bytes share one download.
        List<ReleaseFile> fetch = missing.GroupBy(f => f.Sha256).Select(g => g.First()).ToList();
        long downloadBytes = fetch.Sum(f => f.Size);
        long downloaded = fetch.Where(f => File.Exists(Staged(f))).Sum(f => f.Size);
        void Downloaded(long bytes) => progress?.Report(new UpdateProgress
            { Phase = UpdatePhase.Downloading, DownloadedBytes = downloaded += bytes, DownloadBytes = downloadBytes });
        if (fetch.Count > 0)
        {
            Directory.CreateDirectory(staging);
            Downloaded(0);
        }
        foreach (ReleaseFile file in fetch.Where(f => !File.Exists(Staged(f))))
            await DownloadAsync(file, Downloaded, token);

        // From here on nothing is cancelled: moving files is quick, and a release half in place
        // would only send the next start back to hashing.
        long installTotal = missing.Sum(f => f.Size), installed = 0;
        var uses = missing.GroupBy(f => f.Sha256).ToDictionary(g => g.Key, g => g.Count());
        foreach (ReleaseFile file in missing)
        {
            progress?.Report(new UpdateProgress
                { Phase = UpdatePhase.Installing, CompletedBytes = installed, TotalBytes = installTotal });
            string target = ReleaseFormat.Place(root, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Retire(target);
            // The last path that needs these bytes takes the staged file; earlier ones copy it.
            if (--uses[file.Sha256] > 0) File.Copy(Staged(file), target);
            else File.Move(Staged(file), target);
            installed += file.Size;
        }
        var kept = new HashSet<string>(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        foreach (ReleaseFile file in previous?.Files ?? [])
            if (!kept.Contains(file.Path)) Retire(ReleaseFormat.Place(root, file.Path));
        Directory.CreateDirectory(record);
        ReleaseFormat.AtomicWrite(RecordManifest, release.Bytes);
        ReleaseFormat.AtomicWrite(RecordSignature, release.Signature);
        Clean(false);
        progress?.Report(new UpdateProgress { Phase = UpdatePhase.UpToDate, CompletedBytes = total, TotalBytes = total });
        return new Installation(root, release.Manifest);
    }

    /// <summary>Every file of the installation present with its size, and with full its hash.</summary>
    public static async Task<bool> IsIntactAsync(Installation installation, bool full, CancellationToken token)
    {
        foreach (ReleaseFile file in installation.Manifest.Files)
        {
            string path = ReleaseFormat.Place(installation.Root, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
            if (full && await HashAsync(path, null, token) != file.Sha256) return false;
        }
        return true;
    }

    /// <summary>
    /// Removes the staging folder; with partials only the unfinished downloads, keeping the whole
    /// staged files that a retry reuses.
    /// </summary>
    public void Clean(bool partials)
    {
        ReleaseFormat.AssertNoLinks(staging);
        if (!Directory.Exists(staging)) return;
        if (!partials) Directory.Delete(staging, true);
        else foreach (string part in Directory.GetFiles(staging, "*.part")) File.Delete(part);
    }

    public void Dispose()
    {
        http.Dispose();
        key.Dispose();
    }

    private string Staged(ReleaseFile file) => Path.Combine(staging, file.Sha256);

    private async Task<VerifiedRelease> FetchAsync(ReleaseManifest? installed, CancellationToken token)
    {
        var release = new VerifiedRelease(await GetBytesAsync("manifest.json", token), await GetBytesAsync("manifest.sig", token), key);
        ReleaseInfo offered = release.Manifest.Release;
        // Sequence, not version text, orders releases: a validly signed old release replayed by
        // the server must not take back a fix.
        if (!allowDowngrade && installed is not null && offered.Sequence < installed.Release.Sequence)
            throw new InvalidDataException($"The server offered an older release ({offered.Version}, sequence {offered.Sequence}) than the installed {installed.Release.Version} (sequence {installed.Release.Sequence}).");
        return release;
    }

    private async Task<byte[]> GetBytesAsync(string name, CancellationToken token)
    {
        using var buffer = new MemoryStream();
        await GetAsync(name, (chunk, count) => buffer.Write(chunk, 0, count), token);
        return buffer.ToArray();
    }

    private async Task DownloadAsync(ReleaseFile file, Action<long> downloaded, CancellationToken token)
    {
        string part = Staged(file) + ".part";
        using (var output = new FileStream(part, FileMode.Create, FileAccess.Write))
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            await GetAsync("files/" + file.Sha256, (chunk, count) =>
            {
                output.Write(chunk, 0, count);
                hash.AppendData(chunk, 0, count);
                downloaded(count);
            }, token);
            if (output.Length != file.Size || Hex(hash.GetHashAndReset()) != file.Sha256)
                throw new InvalidDataException("A downloaded file does not match the release: " + file.Path);
        }
        // Only a whole, checked file gets the name that a resume trusts.
        File.Move(part, Staged(file));
    }

    /// <summary>
    /// Streams one file of the channel to sink. The time limit starts again before every read, so
    /// a long download that keeps moving is never cut off, while a stalled one ends in a
    /// TimeoutException that the window tells apart from the user's own cancellation.
    /// </summary>
    private async Task GetAsync(string name, Action<byte[], int> sink, CancellationToken token)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            limit.CancelAfter(RequestTimeout);
            using HttpResponseMessage response = await http.GetAsync(
                new Uri(channel, name), HttpCompletionOption.ResponseHeadersRead, limit.Token);
            response.EnsureSuccessStatusCode();
            using Stream body = await response.Content.ReadAsStreamAsync();
            byte[] buffer = new byte[81920];
            for (int count; (count = await body.ReadAsync(buffer, 0, buffer.Length, limit.Token)) > 0;)
            {
                sink(buffer, count);
                limit.CancelAfter(RequestTimeout);
            }
        }
        catch (Exception error) when (limit.IsCancellationRequested && !token.IsCancellationRequested)
        {
            throw new TimeoutException($"The feed did not answer within {RequestTimeout.TotalSeconds:0.#} s: {name}", error);
        }
    }

    /// <summary>
    /// Moves a file that is replaced or dropped aside as name.old and deletes that when it can: a
    /// running launcher can be renamed but not overwritten or deleted on Windows, so its .old is
    /// left for SelfUpdate.RemoveOldAsync at the next start.
    /// </summary>
    private static void Retire(string path)
    {
        if (!File.Exists(path)) return;
        string old = path + ".old";
        File.Delete(old);
        File.Move(path, old);
        try { File.Delete(old); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static async Task<string> HashAsync(string path, Action<long>? read, CancellationToken token)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[81920];
        for (int count; (count = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0;)
        {
            hash.AppendData(buffer, 0, count);
            read?.Invoke(count);
        }
        return Hex(hash.GetHashAndReset());
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
