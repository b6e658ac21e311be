using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Telredor.Patching;

namespace QuaneRa.Tests;

/// <summary>
/// The game channel of a feed on a loopback HttpListener, with releases signed by a key made for
/// the test, and an install root named Game in a temporary folder.
/// </summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly ConcurrentDictionary<string, byte[]> content = new();
    // One key for every test: making one takes Mono a good part of a second.
    private static readonly RSA key = RSA.Create();

    public Loopback()
    {
        // A port the system just handed out is free for the listener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Feed = new Uri($"http://127.0.0.1:{port}/patcher/");
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = ServeAsync();
        Folder = Path.Combine(Path.GetTempPath(), "quanera-" + Guid.NewGuid().ToString("N"));
        Root = Path.Combine(Folder, "Game");
    }

    public Uri Feed { get; }

    public string Folder { get; }

    public string Root { get; }

    /// <summary>Requests served, by path.</summary>
    public ConcurrentDictionary<string, int> Requests { get; } = new();

    /// <summary>A path the feed takes but never answers.</summary>
    public string? Stalled { get; set; }

    public Installer Installer() => new(Root, Feed, PublicPem(), false);

    /// <summary>Publishes a game release; the .exe file is the executable.</summary>
    public void Publish(long sequence, string version, Dictionary<string, byte[]> files, bool badSignature = false)
    {
        var listed = files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Hash(f.Value), executable = f.Key.EndsWith(".exe") });
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new { release = new { version, sequence }, files = listed });
        byte[] signature = key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (badSignature) signature[10] ^= 1;
        foreach (byte[] bytes in files.Values) content["/patcher/game/files/" + Hash(bytes)] = bytes;
        content["/patcher/game/manifest.json"] = manifest;
        content["/patcher/game/manifest.sig"] = signature;
    }

    /// <summary>How often the feed served these bytes as a file.</summary>
    public int Fetches(byte[] bytes) => Requests.TryGetValue("/patcher/game/files/" + Hash(bytes), out int count) ? count : 0;

    public static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Bytes that differ from run to run, so no two files share a hash by chance.</summary>
    public static byte[] Noise(int size)
    {
        var bytes = new byte[size];
        new Random().NextBytes(bytes);
        return bytes;
    }

    /// <summary>The public key as the launcher ships it: a SubjectPublicKeyInfo PEM.</summary>
    public string PublicPem()
    {
        RSAParameters parameters = key.ExportParameters(false);
        var rsa = new AsnWriter(AsnEncodingRules.DER);
        using (rsa.PushSequence())
        {
            rsa.WriteIntegerUnsigned(parameters.Modulus);
            rsa.WriteIntegerUnsigned(parameters.Exponent);
        }
        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            using (info.PushSequence())
            {
                info.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                info.WriteNull();
            }
            info.WriteBitString(rsa.Encode());
        }
        return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(info.Encode(), Base64FormattingOptions.InsertLineBreaks)
            + "\n-----END PUBLIC KEY-----\n";
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            string path = context.Request.Url!.AbsolutePath;
            Requests.AddOrUpdate(path, 1, (_, count) => count + 1);
            if (path == Stalled) continue;
            using HttpListenerResponse response = context.Response;
            if (!content.TryGetValue(path, out byte[]? bytes))
            {
                response.StatusCode = 404;
                continue;
            }
            response.ContentLength64 = bytes.Length;
            try { await response.OutputStream.WriteAsync(bytes, 0, bytes.Length); }
            catch (Exception error) when (error is HttpListenerException or IOException) { }
        }
    }

    public void Dispose()
    {
        listener.Close();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
