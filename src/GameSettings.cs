/*
 * Opens the settings program that a built game ships, from the game's own folder, and can wait
 * until the player closes it.
 */
using System.Diagnostics;
using System.IO;

namespace RecompCook;

/// <summary>The built game's own settings program.</summary>
public static class GameSettings
{
    public static void Open(string program, bool wait = false)
    {
        // The program finds its files beside it, so it starts in its own folder.
        using var p = Process.Start(new ProcessStartInfo(program)
        {
            WorkingDirectory = Path.GetDirectoryName(program)!,
            UseShellExecute = false,
        });
        if (wait) p?.WaitForExit();
    }
}
