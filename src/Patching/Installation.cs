using System.Security.Cryptography;

namespace Telredor.Patching;

/// <summary>A release installed in a root folder, as its checked record describes it.</summary>
public sealed class Installation
{
    internal Installation(string root, ReleaseManifest manifest)
    {
        Root = root;
        Manifest = manifest;
        // ReleaseFormat.Read has made sure there is at least one; the first is the one started.
        Executable = ReleaseFormat.Place(root, new ReleaseFormat(manifest).Executables.First());
    }

    public string Root { get; }

    /// <summary>The full path of the file to start.</summary>
    public string Executable { get; }

    public ReleaseManifest Manifest { get; }
}

/// <summary>
/// A manifest that matched its signature. It keeps the signed bytes, because the installed record
/// must be those exact bytes for the signature to hold when it is read back.
/// </summary>
public sealed class VerifiedRelease
{
    internal VerifiedRelease(byte[] bytes, byte[] signature, RSA key)
    {
        Manifest = ReleaseFormat.Read(bytes, signature, key);
        Bytes = bytes;
        Signature = signature;
    }

    public ReleaseManifest Manifest { get; }

    internal byte[] Bytes { get; }

    internal byte[] Signature { get; }
}
