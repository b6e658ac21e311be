using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text.Json;

namespace Telredor.Patching;

/// <summary>
/// The rules of a release (its signed manifest, its paths, its executables) and the on-disk rules
/// every file the launcher writes goes through.
/// </summary>
public sealed class ReleaseFormat
{
    /// <summary>The folder under an install root that holds the installed record and the staging.</summary>
    internal const string RecordFolder = ".release";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly ReleaseManifest manifest;

    public ReleaseFormat(ReleaseManifest manifest) => this.manifest = manifest;

    /// <summary>The paths of the files the release marks as started, in manifest order.</summary>
    public IEnumerable<string> Executables => manifest.Files.Where(f => f.Executable).Select(f => f.Path);

    /// <summary>
    /// What tells programs apart: the file name without folder or extension, in lower case, so the
    /// release's "QuaneRa.exe" and a running ".../quanera.EXE" agree while "Telredor.exe" does not.
    /// </summary>
    public static string? VersionOf(string? executable)
        => executable is null ? null : Path.GetFileNameWithoutExtension(executable).ToLowerInvariant();

    /// <summary>
    /// Reads a "BEGIN PUBLIC KEY" PEM (SubjectPublicKeyInfo holding an RSA key), which net48 cannot
    /// import by itself.
    /// </summary>
    internal static RSA ReadKey(string pem)
    {
        string base64 = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith("-----", StringComparison.Ordinal)));
        AsnReader info = new AsnReader(Convert.FromBase64String(base64), AsnEncodingRules.DER).ReadSequence();
        info.ReadSequence();
        AsnReader key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        RSA rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) });
        return rsa;
    }

    // DER integers carry a leading zero byte when the top bit is set; RSAParameters wants it gone.
    private static byte[] Unsigned(ReadOnlyMemory<byte> value)
        => (value.Length > 1 && value.Span[0] == 0 ? value.Slice(1) : value).ToArray();

    /// <summary>
    /// Checks the signature over the manifest's exact bytes before anything in them is trusted,
    /// then the content: every path relative and inside the root, hashes usable as file names,
    /// and something to start.
    /// </summary>
    internal static ReleaseManifest Read(byte[] bytes, byte[] signature, RSA key)
    {
        if (!key.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("The release manifest does not match its signature.");
        ReleaseManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<ReleaseManifest>(bytes, Json); }
        catch (JsonException error) { throw new InvalidDataException("The release manifest cannot be read.", error); }
        if (manifest?.Release?.Version is null || manifest.Files is null || manifest.Files.Any(f => f is null))
            throw new InvalidDataException("The release manifest is incomplete.");
        foreach (ReleaseFile file in manifest.Files)
        {
            if (!Relative(file.Path))
                throw new InvalidDataException("The release names a path outside its folder: " + file.Path);
            if (file.Size < 0 || file.Sha256 is null || file.Sha256.Length != 64 || !file.Sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                throw new InvalidDataException("The release describes a file wrongly: " + file.Path);
        }
        if (!manifest.Files.Any(f => f.Executable))
            throw new InvalidDataException("The release has nothing to start.");
        return manifest;
    }

    // Rooted paths, drive letters, backslashes, "." and ".." never pass, so no combination with
    // the root can leave it; the record folder is the launcher's own.
    private static bool Relative(string? path)
    {
        if (string.IsNullOrEmpty(path) || path!.IndexOfAny(['\\', ':']) >= 0) return false;
        string[] parts = path.Split('/');
        return parts.All(p => p.Length > 0 && p != "." && p != "..")
            && !parts[0].Equals(RecordFolder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The full path of a manifest path under root, refused when a link lies on the way.</summary>
    internal static string Place(string root, string relative)
    {
        string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        AssertNoLinks(path);
        return path;
    }

    /// <summary>
    /// Refuses a path that is, or lies under, a symbolic link, so nothing written or read through
    /// it can land outside the folder it names. InvalidDataException is not an IOException, so
    /// callers that swallow I/O errors still let it through.
    /// </summary>
    public static void AssertNoLinks(string path)
    {
        for (var info = new DirectoryInfo(Path.GetFullPath(path)); info is not null; info = info.Parent)
            if (info.Exists || File.Exists(info.FullName))
                if ((File.GetAttributes(info.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Refusing a linked path: " + info.FullName);
    }

    /// <summary>Writes beside the target and renames over it, so a reader never sees half a file.</summary>
    public static void AtomicWrite(string path, byte[] bytes)
    {
        AssertNoLinks(path);
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
}
