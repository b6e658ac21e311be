namespace QuaneRa;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Arguments are "--preview name [mode] [language]"; "--updated" may appear anywhere, so it
        // is taken out before the others are read by position.
        bool updated = args.Contains("--updated");
        args = args.Where(a => a != "--updated").ToArray();
        string? preview = args.Length >= 2 && args[0] == "--preview" ? args[1] : null;
        string mode = args.Length >= 3 ? args[2] : "ready";
        string? language = preview is null || args.Length < 4 ? null : args[3];
        Application.Run(new LauncherWindow(preview, mode, language, updated));
    }
}

/// <summary>What the Windows Forms SDK generates for .NET 6 and later, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
