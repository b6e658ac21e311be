namespace Telredor.Patching;

/// <summary>Tidies what a self-update leaves behind.</summary>
public static class SelfUpdate
{
    /// <summary>
    /// Deletes the name.old files that the installer moved aside in the launcher's folder. The
    /// launcher that was replaced may still be closing and hold its file, so this tries again for
    /// about five seconds, then leaves what it cannot delete for the next start.
    /// </summary>
    public static async Task RemoveOldAsync(string launcherPath)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(launcherPath));
        for (int attempt = 0; attempt < 10 && folder is not null; attempt++)
        {
            if (attempt > 0) await Task.Delay(500);
            bool left = false;
            try
            {
                foreach (string old in Directory.GetFiles(folder, "*.old"))
                {
                    try { File.Delete(old); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { left = true; }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return; }
            if (!left) return;
        }
    }
}
