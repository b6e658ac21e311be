using System.Diagnostics;

namespace QuaneRa.Tests;

/// <summary>Runs the launcher through its own start, as a user runs `start.sh --preview`.</summary>
public class PreviewTests
{
    [Theory]
    [InlineData("news lg_polish", 1280, 720)]
    // "--updated" may stand anywhere; the state after it is still read as the state.
    [InlineData("--updated small", 960, 540)]
    public void PreviewRendersTheWindowAndPassesItsLayoutCheck(string arguments, int width, int height)
    {
        string top = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(top, "stubs", "start.sh"))) top = Path.GetDirectoryName(top)!;
        string folder = Path.Combine(Path.GetTempPath(), "quanera-preview-" + Guid.NewGuid().ToString("N"));
        string png = Path.Combine(folder, "out.png");
        var start = new ProcessStartInfo("bash", $"stubs/start.sh --preview \"{png}\" {arguments}")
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
        using (var image = Image.FromFile(png)) Assert.Equal(new Size(width, height), image.Size);
        Directory.Delete(folder, true);
    }
}
