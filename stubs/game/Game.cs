// Stand-in for the Telredor game client, which cannot be had here. The stand-in feed's publish step
// compiles it with mono's mcs into the game channel as Telredor.exe. When started it appends a line
// with the time and its working folder to game-runs.log in that folder (so a run shows that the
// launcher started it in the game folder), stays open TELREDOR_GAME_SECONDS seconds (4 unless set),
// and exits.
using System;
using System.IO;
using System.Threading;

internal static class Game
{
    private static int Main()
    {
        string folder = Environment.CurrentDirectory;
        File.AppendAllText(Path.Combine(folder, "game-runs.log"),
            DateTime.Now.ToString("o") + " ran in " + folder + Environment.NewLine);
        int seconds;
        if (!int.TryParse(Environment.GetEnvironmentVariable("TELREDOR_GAME_SECONDS"), out seconds)) seconds = 4;
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        return 0;
    }
}
