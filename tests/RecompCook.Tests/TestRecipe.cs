using System.IO.Compression;
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RecompCook.Tests;

/// <summary>A small recipe in a temp folder, and the app's own data folder started afresh.</summary>
static class TestRecipe
{
    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "recomp-test-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A game file input, recognized as "US 1.0" (which sets GFX=high) when it holds "game".</summary>
    public const string Rom = """
        [ { "id": "rom", "label": "Game file", "pick": "file", "match": [ "*.z64" ],
            "variants": [ { "label": "US 1.0", "sha1": "cda051c901386f0e24914b0eeb92ef4e380c159d", "set": { "GFX": "high" } } ] } ]
        """;

    public static string Folder(string version = "1.0.0", string buildSh = "recomp_done\n", string inputs = "[]")
    {
        string dir = Temp();
        File.WriteAllText(Path.Combine(dir, "build.sh"), buildSh);
        File.WriteAllText(Path.Combine(dir, "recipe.json"), $$"""
            { "id": "demo", "name": "Demo", "version": "{{version}}", "direct": ["cmake"], "updates": "cook/demo", "inputs": {{inputs}},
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

    /// <summary>A game file for <see cref="Rom"/>, alone in a temp folder.</summary>
    public static string GameFile(string text)
    {
        string file = Path.Combine(Temp(), "game.z64");
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>The release server stand-in serving a folder on a free port of this machine; returns it and its address.</summary>
    public static (System.Net.HttpListener Server, string Url) Serve(string folder)
    {
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return (ReleaseServer.Server.Start(folder, port), $"http://127.0.0.1:{port}");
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
