using System.IO.Compression;
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RecompCook.Tests;

/// <summary>A small recipe in a temp folder, and the app's own data folder started afresh.</summary>
static class TestRecipe
{
    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "recomp-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string Folder(string version = "1.0.0", string buildSh = "recomp_done\n")
    {
        string dir = Temp();
        File.WriteAllText(Path.Combine(dir, "build.sh"), buildSh);
        File.WriteAllText(Path.Combine(dir, "recipe.json"), $$"""
            { "id": "demo", "name": "Demo", "version": "{{version}}", "direct": ["cmake"], "updates": "cook/demo",
              "settings": [ { "key": "GFX", "label": "Graphics", "default": "low", "options": [ { "value": "low" }, { "value": "high" } ] } ],
              "steps": [ { "id": "compile", "label": "Compile", "inBuildFiles": true, "dependsOn": [ "build.sh" ] },
                         { "id": "pack", "label": "Pack", "dependsOn": [ "setting GFX" ] } ] }
            """);
        return dir;
    }

    /// <summary>The recipe folder packed as a .recipe file.</summary>
    public static string Package(string folder, string file)
    {
        ZipFile.CreateFromDirectory(folder, file);
        return file;
    }

    /// <summary>AppPaths.Init on an empty data folder; the tools folder (Windows-only) goes to a temp folder.</summary>
    public static AppPaths Paths()
    {
        string data = Path.Combine(AppContext.BaseDirectory, "RecompCook-data");
        if (Directory.Exists(data)) Directory.Delete(data, true);
        typeof(Toolbox).GetField("home", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, Temp());
        return AppPaths.Init();
    }
}
