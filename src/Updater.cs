using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace RecompCook;

// What a release offers: the version, its notes, and the package to download.
// If the release names a newer Recomp Cook, that version and its notes ride
// along (a separate entry, not mixed into the recipe's).
public sealed record UpdateInfo(string Version, string Notes, string PackageUrl, string PackageName, long Size, string? Sha256, string? AppVersion = null, string? AppNotes = null);

// Checks a recipe's release page for a newer package, downloads and unpacks
// it, and can put a newer Recomp Cook in place of the running one.
public static class Updater {
        static HttpClient MakeClient() {
                var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("RecompCook/" + AppInfo.Version); // GitHub requires one
                return http;
        }

        static readonly Regex RepoName = new(@"^[A-Za-z0-9-]+/[A-Za-z0-9._-]+$");
        public static bool IsRepo(string? s) => s is not null && RepoName.IsMatch(s);

        // The endpoint the check actually reads. An override (a mock server,
        // say) is used as is.
        static string Api => Environment.GetEnvironmentVariable("RECOMPCOOK_UPDATE_API")?.TrimEnd('/')
                ?? "https://api.github.com";

        static readonly HttpClient Http = MakeClient();

        public const string FinishArg = "--finish-update";

        // Downloads run over the response's own stream, in chunks. A complete
        // download that doesn't match the release's own checksum isn't used.

        public static bool IsNewer(string? candidate, string current) =>
                Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b) && Full(a) > Full(b);

        // Compare like-for-like: 2.12 and 2.12.0 are the same version, but
        // Version.CompareTo calls them different.
        static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

        // Null if this recipe can't update itself, hasn't set up Updates,
        // or nothing newer is offered.
        public static async Task<UpdateInfo?> CheckAsync(Recipe r, CancellationToken ct = default) {
                if (r.IsLinked || !IsRepo(r.Updates)) return null;

                using var req = new HttpRequestMessage(HttpMethod.Get, $"{Api}/repos/{r.Updates}/releases/latest");
                req.Headers.Accept.ParseAdd("application/vnd.github+json");
                using var res = await Http.SendAsync(req, ct);
                if (!res.IsSuccessStatusCode) return null;

                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
                var root = doc.RootElement;
                var version = (root.GetProperty("tag_name").GetString() ?? "").TrimStart('v');
                if (!IsNewer(version, r.Version)) return null;

                foreach (var asset in root.GetProperty("assets").EnumerateArray()) {
                        var name = asset.GetProperty("name").GetString() ?? "";
                        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                        string? sha = null;
                        if (asset.TryGetProperty("digest", out var digest) && digest.GetString() is { } d && d.StartsWith("sha256:"))
                                sha = d[7..]; // GitHub attaches the asset's SHA-256 itself
                        var notes = root.TryGetProperty("body", out var body) ? body.GetString() ?? "" : "";
                        var (appVersion, appNotes) = await AppNotesAsync(notes, ct);
                        return new(version, notes, asset.GetProperty("browser_download_url").GetString()!, name,
                                asset.GetProperty("size").GetInt64(), sha, appVersion, appNotes);
                }
                return null;
        }

        // What the release says about Recomp Cook itself. The release body is
        // the recipe's changelog and the "why update" card, so a line that
        // names a newer Recomp Cook and links its own release has a second
        // card under it: those notes are fetched and lead instead. The version
        // is the release author's statement - it deliberately isn't checked
        // against the app the fix will actually run, because the author of a
        // fix may not yet have tested it under the current app.
        static readonly Regex AppLink = new(@"Recomp Cook (\d+(?:\.\d+){1,3}) \(https://github\.com/([A-Za-z0-9-]+/[A-Za-z0-9._-]+)/releases/tag/v\1\)");

        static async Task<(string? Version, string? Notes)> AppNotesAsync(string recipeNotes, CancellationToken ct) {
                var m = AppLink.Match(recipeNotes);
                if (!m.Success || !IsNewer(m.Groups[1].Value, AppInfo.Version)) return (null, null);
                var target = m.Groups[1].Value;
                try {
                        using var req = new HttpRequestMessage(HttpMethod.Get, $"{Api}/repos/{m.Groups[2].Value}/releases?per_page=30");
                        req.Headers.Accept.ParseAdd("application/vnd.github+json");
                        using var res = await Http.SendAsync(req, ct);
                        if (!res.IsSuccessStatusCode) return (target, null);
                        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
                        // Every Recomp Cook release between this one and the
                        // target - a user can be several notable versions
                        // behind the app their recipe runs.
                        var entries = doc.RootElement.EnumerateArray()
                                .Select(rel => (Ver: (rel.GetProperty("tag_name").GetString() ?? "").TrimStart('v'),
                                        Notes: rel.TryGetProperty("body", out var b) ? b.GetString() ?? "" : ""))
                                .Where(rel => IsNewer(rel.Ver, AppInfo.Version) && !IsNewer(rel.Ver, target))
                                .OrderByDescending(rel => Full(Version.Parse(rel.Ver)))
                                .Select(rel => $"Recomp Cook {rel.Ver}:\n{ShortNotes(rel.Notes)}")
                                .ToList();
                        if (entries.Count == 0) return (target, null); // pruned, private, or set up by hand
                        var notes = string.Join("\n\n", entries);
                        return (target, notes.Length > 1500 ? notes[..1500] + "…" : notes); // one in-app card, same as a recipe's
                } catch (Exception ex) when (ex is not OperationCanceledException) {
                        return (target, null);
                }
        }

        // A release body is the maintainer's changelog and may run on past
        // what the app shows: the part above the first line that is nothing
        // but "---", with the markdown the app can't draw taken out (links
        // are already the title and button).
        public static string ShortNotes(string notes) {
                var lines = notes.Replace("\r\n", "\n").Split('\n');
                var cut = Array.FindIndex(lines, l => l.Trim() == "---");
                var text = string.Join('\n', cut < 0 ? lines : lines[..cut]).Trim()
                        .Replace("**", "").Replace("`", "");
                return text.Length > 1500 ? text[..1500] + "…" : text;
        }

        // Fetch and unpack into a temp folder. Returns the folder.
        public static async Task<string> DownloadAsync(UpdateInfo u, IProgress<double> progress, CancellationToken ct = default) {
                var dir = Path.Combine(Path.GetTempPath(), "recompcook-update-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                var zip = Path.Combine(dir, "package.zip");

                using (var res = await Http.GetAsync(u.PackageUrl, HttpCompletionOption.ResponseHeadersRead, ct)) {
                        res.EnsureSuccessStatusCode();
                        await using var src = await res.Content.ReadAsStreamAsync(ct);
                        await using var dst = File.Create(zip);
                        var buf = new byte[64 * 1024];
                        long done = 0;
                        for (int n; (n = await src.ReadAsync(buf, ct)) > 0;) {
                                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                                done += n;
                                if (u.Size > 0) progress.Report(100.0 * done / u.Size);
                        }
                }

                // Completeness first: the asset's size. An interruption below
                // that used to slip through and surface as a confusing
                // "incomplete package" from the swap, far from its cause.
                if (new FileInfo(zip).Length != u.Size)
                        throw new InvalidDataException("The download is incomplete. Try again.");
                if (u.Sha256 is not null) {
                        await using var check = File.OpenRead(zip);
                        using var sha256 = System.Security.Cryptography.SHA256.Create();
                        var hash = Convert.ToHexString(await sha256.ComputeHashAsync(check, ct));
                        if (!hash.ToLowerInvariant().Equals(u.Sha256.ToLowerInvariant()))
                                throw new InvalidDataException("The download doesn't match the release's checksum. Try again.");
                }

                var package = Path.Combine(dir, "package");
                System.IO.Compression.ZipFile.ExtractToDirectory(zip, package);
                File.Delete(zip);
                return dir;
        }

        public static string? RecipeIn(string dir) =>
                Directory.GetFiles(Path.Combine(dir, "package"), "*.recipe").FirstOrDefault();

        // A release that ships a newer Recomp Cook offers the app with its
        // recipe; the app runs from its own folder, so it is prepared exactly
        // like a recipe's files.
        public static string? NewerAppIn(string dir) {
                var exe = Path.Combine(dir, "package", "RecompCook.exe");
                if (!File.Exists(exe)) return null;
                var v = FileVersionInfo.GetVersionInfo(exe).FileVersion;
                return v is not null && IsNewer(v, AppInfo.Version) ? exe : null;
        }

        // Rename the running app away (Windows lets a running exe be renamed,
        // not deleted), put the prepared one in its place, relaunch. Throws if
        // it can't, and puts the original back.
        public static void ReplaceAndRestart(string newExe, string dir) {
                var self = Environment.ProcessPath ?? throw new InvalidOperationException("Can't tell where Recomp Cook is.");
                var old = self + ".old";
                if (File.Exists(old)) File.Delete(old);
                File.Move(self, old);
                try {
                        File.Copy(newExe, self);
                } catch {
                        try { if (File.Exists(self)) File.Delete(self); } catch { }
                        File.Move(old, self);
                        throw;
                }
                var psi = new System.Diagnostics.ProcessStartInfo(self) { UseShellExecute = false };
                psi.ArgumentList.Add(FinishArg);
                psi.ArgumentList.Add(dir);
                System.Diagnostics.Process.Start(psi);
        }

        // Tidy up after a successful swap: the temp folder now holds the other
        // build, and the removed build left a .old beside the executable.
        public static void CleanUp(string? dir = null) {
                _ = Task.Run(async () => {
                        var old = Environment.ProcessPath + ".old";
                        for (int i = 0; i < 30 && File.Exists(old); i++) {
                                try { File.Delete(old); } catch { await Task.Delay(500); }
                        }
                        if (dir is { } && Path.GetFileName(dir).StartsWith("recompcook-update-", StringComparison.Ordinal)) {
                                for (int i = 0; i < 30 && Directory.Exists(dir); i++) {
                                        try { Directory.Delete(dir, true); } catch { await Task.Delay(500); }
                                }
                        }
                        // Sweep strays a crash left behind, once they are a
                        // day old.
                        try {
                                foreach (var d in Directory.EnumerateDirectories(Path.GetTempPath(), "recompcook-update-*"))
                                        if (!string.Equals(d.TrimEnd('\\'), dir?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                                                && Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddDays(-1))
                                                try { Directory.Delete(d, true); } catch { }
                        } catch { }
                });
        }
}
