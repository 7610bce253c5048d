/*
 * Picks the folder for Cook's data: next to the app when that can be written, otherwise under
 * local app data. A folder still under the old name is renamed in both places. Init creates the
 * subfolders and passes the hash file path to InputMatcher, so it must run before anything uses
 * the paths.
 */
using System.IO;

namespace RecompCook;

/// <summary>
/// Where Cook keeps its own files. Portable by default: next to the app, so copying the folder
/// copies everything. Only when that folder isn't writeable does it fall back to %LOCALAPPDATA%.
/// </summary>
public sealed class AppPaths
{
    public const string LauncherFolder = "RecompCook-cache";

    public string Data { get; private init; } = "";

    public string Recipes => Path.Combine(Data, "recipes");  // one subfolder per recipe
    public string Settings => Path.Combine(Data, "settings");  // <id>.env per recipe
    public string Runner => Path.Combine(Data, "runner");
    public string StateFile => Path.Combine(Data, "state.json");
    public string HashFile => Path.Combine(Data, "file-hashes.json");

    /// <summary>The data folder under its current name; a folder still under the old name is
    /// renamed, or used as it is when that fails.</summary>
    private static string DataFolder(string parent, string name, string oldName)
    {
        var current = Path.Combine(parent, name);
        var old = Path.Combine(parent, oldName);
        // The folder under the current name wins if it exists. When neither exists, the current
        // name is returned and created later. Only when just the old folder exists is it moved.
        if (Directory.Exists(current) || !Directory.Exists(old)) return current;
        try
        {
            Directory.Move(old, current);
            return current;
        }
        catch
        {
            // If the move fails, for example because a file is in use, the old folder is used as
            // it is.
            return old;
        }
    }

    public static AppPaths Init(bool launcher = false)
    {
        // Launcher mode uses a fixed cache folder and does no renaming.
        var data = launcher
            ? Path.Combine(AppContext.BaseDirectory, LauncherFolder)
            : DataFolder(AppContext.BaseDirectory, "RecompCook-data", "RecompBuilder-data");
        try
        {
            Directory.CreateDirectory(data);
            // CreateDirectory succeeds on a folder that already exists even if it is read-only, so
            // a real write and delete tests whether files can be written.
            var probe = Path.Combine(data, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch
        {
            // The fallback folder is not probed, so if it can't be written, the CreateDirectory
            // calls below throw.
            data = DataFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                              "RecompCook", "RecompBuilder");
        }
        var p = new AppPaths { Data = data };
        foreach (var dir in new[] { p.Data, p.Recipes, p.Settings, p.Runner })
            Directory.CreateDirectory(dir);
        // This runs only after every folder exists.
        InputMatcher.UseHashFile(p.HashFile);
        return p;
    }
}
