namespace Telredor.Patching;

/// <summary>
/// One report of a running update. A class, so a reader on another thread can swap whole reports
/// and never sees one half written.
/// </summary>
public sealed class UpdateProgress
{
    public UpdatePhase Phase { get; init; }

    /// <summary>Bytes scanned or installed so far, of <see cref="TotalBytes"/>.</summary>
    public long CompletedBytes { get; init; }

    public long TotalBytes { get; init; }

    /// <summary>Bytes fetched so far, counting files staged before a pause, of <see cref="DownloadBytes"/>.</summary>
    public long DownloadedBytes { get; init; }

    public long DownloadBytes { get; init; }
}

public enum UpdatePhase
{
    Connecting,
    Scanning,
    Downloading,
    Installing,
    UpToDate,
}
