/*
 * Describes each pinned build tool as a Tool record and decides where the tools live on disk. Home
 * picks a tools home under ProgramData whose owner is this account or Administrators, creating a
 * locked-down one when needed. Every per-tool path derives from that home and from the tool's id
 * and version. A tool counts as installed only when its ready marker exists. DownloadAsync streams
 * an archive to a file while computing its SHA-256, returned as lowercase hex like the pinned
 * Sha256 values.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace RecompCook;

/// <summary>One tool the build recipes run: where it comes from, where it lands, and what it's for.</summary>
public sealed record Tool(
    string Id, string Name, string Version, string From, string Url, string Sha256,
    long Bytes, string[] Bin, string Root = "", string? Variable = null);

/// <summary>
/// The pinned build tools the recipes need. They live in one folder under ProgramData, or in one
/// for this Windows account when another account owns the shared one.
/// </summary>
public static class Toolbox {
    /// <summary>Pinned. Changing one of these is what invalidates a "ready" directory.</summary>
    static readonly Tool Git = new(
        "git", "Git for Windows", "2.56.1.2", "github.com/git-for-windows",
        "https://github.com/git-for-windows/git/releases/download/v2.56.1.windows.2/PortableGit-2.56.1.2-64-bit.7z.exe",
        "61c3b2828a05e801c8b0f70abfd6df3d8af8c25dfd117d96aadb28f6f326f391",
        69576064, ["ucrt64\\bin", "usr\\bin"]);

    /// <summary>
    /// These are the tools a recipe can ask for by id; Git is kept apart because For adds it to
    /// every recipe, after the named ones, in this array's order.
    /// </summary>
    static readonly Tool[] Others = [
        new("llvm-mingw", "LLVM-MinGW compiler", "20261006", "github.com/mstorsjo",
            "https://github.com/mstorsjo/llvm-mingw/releases/download/20261006/llvm-mingw-20261006-ucrt-x86_64.zip",
            "317492c456aa27ee607a5919f1d2d38dcdc1112516a24d0bf4b00d078f52d17a",
            190836485, ["bin"], "llvm-mingw-20261006-ucrt-x86_64", "LLVM_MINGW_DIR"),
        new("cmake", "CMake", "4.5.1", "github.com/Kitware",
            "https://github.com/Kitware/CMake/releases/download/v4.5.1/cmake-4.5.1-windows-x86_64.zip",
            "bfe6eadb245dc8213e0d3feea316b520cb2aae92f5667ffd76059ba6b05c430c",
            56581138, ["bin"], "cmake-4.5.1-windows-x86_64"),
        new("ninja", "Ninja", "1.13.2", "github.com/ninja-build",
            "https://github.com/ninja-build/ninja/releases/download/v1.13.2/ninja-win.zip",
            "07fc8261b42b20e71d1720b39068c2e14ffcee6396b76fb7a795fb460b78dc65",
            291570, [""]),
        new("python", "Python", "3.13.17", "python.org",
            "https://www.python.org/ftp/python/3.13.17/python-3.13.17-embed-amd64.zip",
            "9e35319bffedab8b36ad44d8f377cb4f1733bcec257a0b6d04d94f01486ddb38",
            11441267, [""]),
    ];

    /// <summary>What this recipe needs: the tools it names directly, plus Git.</summary>
    public static List<Tool> For(Recipe r) =>
        Others.Where(t => r.Direct.Contains(t.Id)).Append(Git).ToList();

    /// <summary>
    /// True for Git and for each id in Others; any other id is unknown.
    /// </summary>
    public static bool Knows(string id) => id == Git.Id || Others.Any(t => t.Id == id);

    /// <summary>
    /// Cached after the first successful lookup, so the ownership check and folder creation run
    /// once per process; if FindHome throws, home stays null and the next access tries again.
    /// </summary>
    static string? home;
    public static string Home =>
        home ??= FindHome();

    static string FindHome() {
        var me = System.Security.Principal.WindowsIdentity.GetCurrent().User!;
        var system = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
        var admins = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);

        // Try the machine-wide folder first; when another account owns it, fall back to one for
        // this Windows account.
        string machine = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // A short tag for this account: the first 8 hex digits, lowercased, of the SHA-256 of its
        // SID string, stable across runs.
        string user = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(me.Value))).Substring(0, 8).ToLowerInvariant();

        // The shared name is tried first, then the per-account one; the first that is new or
        // acceptably owned is used.
        foreach (string name in new[] { "RecompCook", "RecompCook-" + user }) {
            var candidate = new DirectoryInfo(Path.Combine(machine, name));
            if (!candidate.Exists) {
                // nothing inherited: only this account, SYSTEM and Administrators get in
                var acl = new DirectorySecurity();
                // Protection drops inherited ProgramData rules, so only the three entries added
                // below grant access, and they inherit down to every file and subfolder.
                acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                foreach (var sid in new System.Security.Principal.SecurityIdentifier[] { me, system, admins })
                    acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                candidate.Create(acl);      // owned by whoever's here, which is what the next check asks
                return candidate.FullName;
            }

            // an existing folder is only used when this account or Administrators own it
            var owner = candidate.GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
                .GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
            // Any other owner moves on to the per-account name; if that one is owned by someone
            // else too, the loop ends and the next line throws.
            if (me.Equals(owner) || admins.Equals(owner)) return candidate.FullName;
        }
        throw new IOException("The folder for the build tools belongs to another Windows user.");
    }

    public static string ToolsDir => Path.Combine(Home, "tools");

    /// <summary>
    /// The folder name includes the id and version, so a newly pinned version maps to a fresh
    /// folder with no ready marker, and Has reports it missing.
    /// </summary>
    static string Unpacked(Tool t) => Path.Combine(ToolsDir, t.Id + "-" + t.Version);
    /// <summary>
    /// With an empty Root, Path.Combine returns the unpacked folder itself; otherwise Root names a
    /// folder inside it.
    /// </summary>
    public static string DirOf(Tool t) => Path.Combine(Unpacked(t), t.Root);
    static string Ready(Tool t) => Path.Combine(Unpacked(t), ".recomp-cook-ready");
    /// <summary>
    /// The marker file alone decides, so a folder that was only partly unpacked and has no marker
    /// counts as absent.
    /// </summary>
    public static bool Has(Tool t) => File.Exists(Ready(t));

    /// <summary>Download, check and unpack each tool this recipe needs that isn't ready yet.</summary>
    public static async Task InstallAsync(Recipe r, Action<double, string> setup, Action<string> log, CancellationToken ct) {
        var missing = For(r).Where(t => !Has(t)).ToList();
        if (missing.Count == 0) return;
        Directory.CreateDirectory(ToolsDir);
        // DownloadAsync's minute without a byte is the only time limit
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RecompCook/" + AppInfo.Version);
        double total = missing.Sum(t => t.Bytes), before = 0;
        foreach (var t in missing) {
            string dir = Unpacked(t), file = dir + Path.GetExtension(t.Url);    // ".zip" or ".exe"
            log($"--> Downloading {t.Name} {t.Version} from {t.From}");
            setup(before / total, $"Downloading {t.Name}…");
            try {
                Files.Delete(dir);
                string sha = await DownloadAsync(http, t, file, done => setup((before + done) / total, $"Downloading {t.Name}…"), ct);
                if (sha != t.Sha256)
                    throw new InvalidDataException($"The download of {t.Name} doesn't match its checksum. Try again.");
                log($"--> Unpacking {t.Name}");
                if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    await Task.Run(() => ZipFile.ExtractToDirectory(file, dir), ct);
                else {
                    // a self-extracting archive, told where to unpack and not to ask
                    var psi = new ProcessStartInfo(file) { WorkingDirectory = ToolsDir };
                    psi.ArgumentList.Add("-o" + dir);
                    psi.ArgumentList.Add("-y");
                    int rc = await ProcessRunner.RunAsync(psi, log, ct);
                    if (rc != 0) throw new InvalidDataException($"{t.Name} couldn't be unpacked (exit code {rc}).");
                }
                File.WriteAllText(Ready(t), t.Version);
            } catch {
                try { Files.Delete(dir); } catch { }   // nothing half-installed stays
                throw;
            } finally {
                try { File.Delete(file); } catch { }
            }
            before += t.Bytes;
        }
        setup(1, "The build tools are ready.");
    }

    /// <summary>Download one tool into a file, hashing it on the way; returns its SHA-256 as lowercase hex.</summary>
    static async Task<string> DownloadAsync(HttpClient http, Tool t, string file,
        Action<double> progress, CancellationToken ct) {
        // a minute with nothing arriving counts as a dropped connection
        using var quiet = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The first deadline also covers the wait for response headers; when it fires, the pending
        // call throws OperationCanceledException.
        quiet.CancelAfter(TimeSpan.FromMinutes(1));
        // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks below
        // instead of being buffered in memory.
        using var answer = await http.GetAsync(t.Url, HttpCompletionOption.ResponseHeadersRead, quiet.Token);
        answer.EnsureSuccessStatusCode();
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var from = await answer.Content.ReadAsStreamAsync(quiet.Token);
        await using var to = File.Create(file);
        var buffer = new byte[131072];
        long done = 0, shown = 0;
        // Each chunk is hashed and written in the same pass, so the hash covers exactly the bytes
        // in the file.
        for (int n; (n = await from.ReadAsync(buffer, quiet.Token)) > 0;) {
            quiet.CancelAfter(TimeSpan.FromMinutes(1));     // a byte arrived, so this link is alive
            sha.AppendData(buffer, 0, n);
            await to.WriteAsync(buffer.AsMemory(0, n), quiet.Token);
            done += n;
            // The loop stops once the running total passes the expected size; the file and hash
            // then include that last oversized chunk.
            if (done > t.Bytes) break;          // more than it said it was
            // Progress fires after more than 2,000,000 new bytes: with full 131072-byte reads, the
            // first call comes after 16 reads, at 2,097,152 bytes.
            if (done - shown > 2_000_000) { shown = done; progress(done); }
        }
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }
}
