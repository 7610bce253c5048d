/*
 * Stand-in for GitHub's releases API, so Recomp Cook's update checks run on this machine. It serves,
 * from a folder laid out as OWNER/REPO/TAG/ (the release's asset files, and notes.md as its notes),
 * the calls Updater makes and the assets themselves; sizes and SHA-256 digests come from the files:
 *   GET /repos/OWNER/REPO/releases/latest   the release with the highest version tag
 *   GET /repos/OWNER/REPO/releases          every release, newest first
 *   GET /download/OWNER/REPO/TAG/NAME       an asset
 * Start: dotnet run --project stubs/ReleaseServer -- FOLDER [PORT], then point Recomp Cook at it
 * with RECOMPCOOK_UPDATE_API=http://127.0.0.1:PORT.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace ReleaseServer;

public static class Server
{
    public static async Task Main(string[] args)
    {
        int port = args.Length > 1 ? int.Parse(args[1]) : 5088;
        using var listener = Start(args[0], port);
        Console.WriteLine($"Serving releases from {Path.GetFullPath(args[0])} at http://127.0.0.1:{port}");
        await Task.Delay(Timeout.Infinite);
    }

    public static HttpListener Start(string folder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); }
                catch { break; }
                _ = Task.Run(() => Answer(c, folder));
            }
        });
        return listener;
    }

    static void Answer(HttpListenerContext c, string folder)
    {
        using var res = c.Response;
        string[] p = c.Request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        string site = "http://" + c.Request.Url.Authority;
        object? answer = null;
        if (p.Length >= 4 && p[0] == "repos" && p[3] == "releases")
        {
            var all = Releases(Path.Combine(folder, p[1], p[2]), site + $"/download/{p[1]}/{p[2]}/");
            answer = p.Length == 4 ? all : p.Length == 5 && p[4] == "latest" ? all.FirstOrDefault() : null;
        }
        else if (p.Length == 5 && p[0] == "download" && File.Exists(Path.Combine(folder, p[1], p[2], p[3], p[4])))
        {
            byte[] file = File.ReadAllBytes(Path.Combine(folder, p[1], p[2], p[3], p[4]));
            res.ContentType = "application/octet-stream";
            res.OutputStream.Write(file);
            return;
        }
        if (answer is null) { res.StatusCode = 404; return; }
        res.ContentType = "application/json";
        res.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(answer));
    }

    /// <summary>Each TAG folder of a repository, highest version first.</summary>
    static List<Dictionary<string, object>> Releases(string repo, string download) =>
        !Directory.Exists(repo) ? new() : Directory.GetDirectories(repo)
            .OrderByDescending(d => Version.TryParse(Path.GetFileName(d).TrimStart('v'), out var v) ? v : new Version())
            .Select(d => new Dictionary<string, object>
            {
                ["tag_name"] = Path.GetFileName(d),
                ["body"] = File.Exists(Path.Combine(d, "notes.md")) ? File.ReadAllText(Path.Combine(d, "notes.md")) : "",
                ["assets"] = Directory.GetFiles(d).Where(f => Path.GetFileName(f) != "notes.md").Select(f => new Dictionary<string, object>
                {
                    ["name"] = Path.GetFileName(f),
                    ["browser_download_url"] = download + Path.GetFileName(d) + "/" + Uri.EscapeDataString(Path.GetFileName(f)),
                    ["size"] = new FileInfo(f).Length,
                    ["digest"] = "sha256:" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant(),
                }).ToList(),
            }).ToList();
}
