/*
 * Runs a recipe's direct.sh with a downloaded bash, in a per-recipe work folder under
 * Toolbox.Home. RunAsync takes an exclusive lock file, checks free space for a first build,
 * installs the tools and refreshes copies of the recipe and runner files. It then builds the
 * process environment from scratch and runs bash inside a kill-on-close Job. Fingerprint hashes
 * the recipe's files for the consent check. MeasureAsync and FreeAsync size and delete the same
 * folders under the same lock.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RecompCook;

/// <summary>
/// Builds a recipe by running its own shell script (<c>.recomp\direct.sh</c>)
/// on the PC with Bash, instead of starting Linux. The environment the script
/// sees is set up from scratch.
/// </summary>
public static class DirectBuild
{
    /// <summary>
    /// 6,000,000,000 bytes. This is checked only when the recipe's work folder doesn't exist yet,
    /// so a rebuild on top of kept files is never stopped by it.
    /// </summary>
    const long SpaceNeeded = 6000000000L;

    static string WorkRoot => Path.Combine(Toolbox.Home, "work");

    /// <summary>One recipe, one folder: what was built is what's kept, and a new
    /// build of a recipe is built on top of it. CLEAN_BUILD is what wipes it.</summary>
    internal static string WorkDir(Recipe r) => Path.Combine(WorkRoot, r.Id);

    /// <summary>What the recipe is: when anything of it changes, what was built is built
    /// again, so a folder of your own gets its edits in the build as well.</summary>
    public static string Fingerprint(Recipe r)
    {
        // A linked recipe gets this fixed string, so none of its files are read or hashed.
        if (r.IsLinked) return "dev-folder";   // edited while it's built
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The ordinal sort makes the hash independent of enumeration order. Each file adds its
        // relative path, a NUL separator and the SHA-256 of its bytes, so renaming a file changes
        // the result even when no content changes.
        foreach (var file in Directory.GetFiles(r.Dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(Path.GetRelativePath(r.Dir, file) + "\0"));
            hash.AppendData(SHA256.HashData(File.ReadAllBytes(file)));
        }
        // 32 bytes of SHA-256 become 64 lowercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>One build at a time: they all work on the same folders. No pid or
    /// comparison of process names decides this, since the holder can be gone.</summary>
    static FileStream? Lock()
    {
        try
        {
            // FileShare.None makes a second open fail with IOException while this stream is open.
            // DeleteOnClose removes the file once its handle is closed, and Windows closes the
            // handle when the holding process ends.
            return new FileStream(Path.Combine(Toolbox.Home, "in-use"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException) { return null; }   // another is running
    }

    public static async Task<int> RunAsync(RunRequest q, IEnumerable<KeyValuePair<string, string>> variables,
                                           Action<double, string> setup, Action<string> phase, Action<string> log,
                                           Action<string> onLine, CancellationToken ct)
    {
        var r = q.Recipe;
        // The lock is held until the method returns, for the install, the copies and the whole
        // bash run.
        using var busy = Lock() ?? throw new InvalidDataException("Another build is running. Wait until it's done, then try again.");
        var work = WorkDir(r);
        var recipe = Path.Combine(Toolbox.Home, "recipe");    // the script and its dependencies, extracted copies
        var temp = Path.Combine(Toolbox.Home, "temp");
        var drive = new DriveInfo(Path.GetPathRoot(Toolbox.Home)!);
        // drive.Name[..2] gives the drive letter and colon, for example "C:".
        if (!Directory.Exists(work) && drive.AvailableFreeSpace < SpaceNeeded)
            throw new InvalidDataException($"Drive {drive.Name[..2]} needs about {Cleanup.Text(SpaceNeeded)} of free space for the build. It has {Cleanup.Text(drive.AvailableFreeSpace)}.");

        await Toolbox.InstallAsync(r, setup, log, ct);
        phase("Starting the build…");
        await Files.PatientlyAsync(() =>
        {
            // Only the exact value "true" clears the work folder. The recipe and temp copies are
            // wiped on every build either way.
            if (q.Settings.TryGetValue(BuiltIn.CleanBuild, out var clean) && clean == "true")
            { log("--> Clean build: clearing cached files"); Files.Delete(work); }
            foreach (var d in new[] { recipe, temp }) Files.Delete(d);
            Directory.CreateDirectory(temp);
            Files.Copy(r.Dir, recipe);
            // The runner files go into .recomp inside the recipe copy, which is where direct.sh
            // and lib.sh are taken from below.
            Files.Copy(q.RunnerDir, Path.Combine(recipe, ".recomp"));
            // Bash wants the scripts with LF line endings.
            foreach (var f in Directory.GetFiles(recipe, "*.sh", SearchOption.AllDirectories))
                File.WriteAllText(f, File.ReadAllText(f).Replace("\r\n", "\n"), new UTF8Encoding(false));
        }, ct);

        // Tools are additive: a pick is its own folder, they are all on the PATH.
        var tools = Toolbox.For(r);
        // This relies on Toolbox.For listing the tool that provides bash last.
        var posixDir = Toolbox.DirOf(tools[^1]);        // anything bash needs: it ships usr\bin
        var sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The working directory is Toolbox.Home, not the work folder. The script learns the work
        // folder from WORK.
        var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(posixDir, @"usr\bin\bash.exe"))
        { WorkingDirectory = Toolbox.Home };
        // --noprofile and --norc stop bash from reading startup files, so only the environment set
        // here applies.
        foreach (var a in new[] { "--noprofile", "--norc", Slashes(Path.Combine(recipe, ".recomp", "direct.sh")) })
            startInfo.ArgumentList.Add(a);
        var env = startInfo.Environment;

        // Only the proxies and the processor's variables are passed on from Windows;
        // everything else the script sees is set here.
        env.Clear();
        // Variables that aren't set in Windows are left out rather than set to empty.
        foreach (var (k, v) in new[] { "HTTP_PROXY", "HTTPS_PROXY", "NO_PROXY", "NUMBER_OF_PROCESSORS", "PROCESSOR_ARCHITECTURE" }
            .Select(k => (k, v: Environment.GetEnvironmentVariable(k))).Where(p => p.v != null))
            env[k] = v!;
        // SYSTEMDRIVE is the first two characters of the Windows folder, for example "C:\Windows"
        // gives "C:".
        env["SYSTEMROOT"] = env["WINDIR"] = sys;
        env["SYSTEMDRIVE"] = sys[..2];
        env["COMSPEC"] = Path.Combine(sys, @"System32\cmd.exe");
        env["PATHEXT"] = ".COM;.EXE;.BAT;.CMD";
        // One folder serves as TEMP, TMP, HOME and USERPROFILE, and it is wiped at the start of
        // every build.
        env["TEMP"] = env["TMP"] = env["HOME"] = env["USERPROFILE"] = temp;   // work files
        // The tools come first in the PATH, then Windows.
        env["PATH"] = string.Join(';', tools.SelectMany(t => t.Bin.Select(b => Path.Combine(Toolbox.DirOf(t), b).TrimEnd('\\'))).Append(Path.Combine(sys, @"System32")).Append(sys));
        foreach (var t in tools.Where(t => t.Variable != null))
            env[t.Variable!] = Slashes(Toolbox.DirOf(t));
        env["LANG"] = "C.UTF-8";          // the script is UTF-8, bash's default is not
        // With GIT_CONFIG_NOSYSTEM and GIT_CONFIG_GLOBAL=/dev/null, git reads no system or user
        // config. GIT_CONFIG_COUNT must equal the number of KEY_n/VALUE_n pairs below.
        env["PYTHONUTF8"] = env["PYTHONNOUSERSITE"] = env["GIT_CONFIG_NOSYSTEM"] = "1";
        env["GIT_CONFIG_GLOBAL"] = "/dev/null";
        env["GIT_TERMINAL_PROMPT"] = "0";
        env["GIT_CONFIG_COUNT"] = "2";
        env["GIT_CONFIG_KEY_0"] = "core.autocrlf"; env["GIT_CONFIG_VALUE_0"] = "false";
        env["GIT_CONFIG_KEY_1"] = "core.longpaths"; env["GIT_CONFIG_VALUE_1"] = "true";
        // Recipe variables override everything set above, but not the RECOMP_, WORK, OUT and
        // RECIPE values set after them. A null value becomes empty.
        foreach (var (k, v) in variables) env[k] = v ?? "";   // the recipe's own variables
        env["RECOMP_DIRECT"] = "1";
        env["RECOMP_LIB"] = Slashes(Path.Combine(recipe, ".recomp", "lib.sh"));
        env["WORK"] = Slashes(work);
        env["OUT"] = Slashes(q.OutputDir);
        env["RECIPE"] = Slashes(recipe);
        // The Job is created before the process starts. The started callback adds bash to it, so
        // every child bash starts is a member too.
        using var job = new Job();
        log("> build.sh in " + work);
        var result = await ProcessRunner.RunAsync(startInfo, onLine, ct, job.Dispose, true,
            p => { job.Add(p); p.StandardInput.WriteLine(); });
        // Closing the Job here ends any process from the build that is still running before this
        // method returns.
        job.Dispose();
        return result;
    }

    /// <summary>Windows path with forward slashes.</summary>
    public static string Slashes(string p) => Path.GetFullPath(p).Replace('\\', '/');

    /// <summary>
    /// The tools folder counts as leftover only when no other recipe has a work folder. For
    /// example, if WorkRoot holds only this recipe's folder, or doesn't exist, the tools folder is
    /// included.
    /// </summary>
    static IEnumerable<string> Leftovers(Recipe r)
    {
        yield return WorkDir(r);
        yield return Path.Combine(Toolbox.Home, "recipe");
        yield return Path.Combine(Toolbox.Home, "temp");
        if (!Directory.Exists(WorkRoot) || Directory.GetDirectories(WorkRoot).All(d => Path.GetFileName(d) == r.Id))
            yield return Toolbox.ToolsDir;
    }

    /// <summary>
    /// Any error while measuring gives 0 instead of an exception.
    /// </summary>
    public static Task<double> MeasureAsync(Recipe r) => Task.Run(() =>
    {
        try { return Leftovers(r).Sum(Files.Size); }
        catch { return 0.0; }
    });

    /// <summary>
    /// Returns false when a build holds the lock or when any deletion throws. ToList fixes the list
    /// of folders before anything is deleted, and WorkRoot itself is removed only once it is empty.
    /// </summary>
    public static async Task<bool> FreeAsync(Recipe r) =>
        await Task.Run(async () =>
        {
            try
            {
                using var busy = Lock();
                if (busy == null) return false;   // a build is using them right now
                foreach (var d in Leftovers(r).ToList())
                    await Files.PatientlyAsync(() => Files.Delete(d), CancellationToken.None);
                if (Directory.Exists(WorkRoot) && !Directory.EnumerateFileSystemEntries(WorkRoot).Any())
                    Directory.Delete(WorkRoot);
                return true;
            }
            catch { return false; }
        });
}
