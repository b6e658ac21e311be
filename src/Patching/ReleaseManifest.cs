namespace Telredor.Patching;

/// <summary>
/// A channel's release as the feed's manifest.json describes it. The manifest is signed byte for
/// byte, so it is only read through ReleaseFormat.Read, which checks the signature and the paths.
/// </summary>
public sealed record ReleaseManifest(ReleaseInfo Release, IReadOnlyList<ReleaseFile> Files);

/// <summary>
/// Version is what people see; Sequence orders releases, so an old release cannot be passed off
/// as new whatever its version text says.
/// </summary>
public sealed record ReleaseInfo(string Version, long Sequence);

/// <summary>
/// One file of a release: its path relative to the install folder with '/' between folders, its
/// size, its SHA-256 in lower-case hex (which also names it on the feed) and whether it is started.
/// </summary>
public sealed record ReleaseFile(string Path, long Size, string Sha256, bool Executable);
