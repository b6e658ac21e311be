using System.Diagnostics;

namespace QuaneRa.Tests;

/// <summary>Runs the launcher through its own start, as a user runs `start.sh --preview`.</summary>
public class PreviewTests
{
    [Fact]
    public void PreviewRendersTheWindowAndPassesItsLayoutCheck()
    {
        string top = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(top, "stubs", "start.sh"))) top = Path.GetDirectoryName(top)!;
        string folder = Path.Combine(Path.GetTempPath(), "quanera-preview-" + Guid.NewGuid().ToString("N"));
        string png = Path.Combine(folder, "out.png");
        var start = new ProcessStartInfo("bash", $"stubs/start.sh --preview \"{png}\" news lg_polish")
        {
            WorkingDirectory = top,
            UseShellExecute = false,
        };
        // Without a display the start brings its own Xvfb and window manager.
        start.EnvironmentVariables.Remove("DISPLAY");
        using Process process = Process.Start(start)!;
        Assert.True(process.WaitForExit(180_000));
        Assert.False(File.Exists(png + ".error.txt"), File.Exists(png + ".error.txt") ? File.ReadAllText(png + ".error.txt") : "");
        Assert.Equal(0, process.ExitCode);
        using (var image = Image.FromFile(png)) Assert.Equal(new Size(1280, 720), image.Size);
        Directory.Delete(folder, true);
    }
}
