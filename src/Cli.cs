/*
 * Parses the command-line arguments, then either hands the build to LauncherMode or runs it in
 * this process with the same steps the window uses. The in-process path opens or imports the
 * recipe, matches the game inputs, merges and validates the settings, and prints a plan. It then
 * runs BuildRunner, writes a report, and records the up-to-date state only when the build
 * succeeds. Exit code 2 covers argument, recipe and setting problems. Code 4 means an input didn't
 * match, and other codes come from the build itself.
 */
using System.IO;

namespace RecompCook;

/// <summary>
/// `RecompCook.exe --run &lt;id&gt; ...` builds with the same engine as the
/// window. No arguments: the window opens.
/// </summary>
public static class Cli
{
    /// <summary>
    /// Printed after every argument error. It lists each option the parser below accepts.
    /// </summary>
    const string Usage =
        "Usage: RecompCook.exe --run <recipe id | recipe folder | file.recipe> [--input <folder or file>] " +
        "[--input-<id> <file>]... --output <dir> [--set KEY=VALUE]... [--check] [--free-space] [--launcher]";

    /// <summary>
    /// The boolean result is never checked, so the run goes on the same way whether or not a parent
    /// console was found.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32")]
    static extern bool AttachConsole(int pid);

    /// <summary>Returns the process exit code.</summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // A GUI exe doesn't own a console: reattach to the one the shell ran us in.
        if (!Console.IsOutputRedirected) AttachConsole(-1);

        // id is the one bare argument. output may stay null only when --check is given.
        string? id = null, input = null, output = null;
        var checkOnly = false;
        var launcher = false;
        var freeSpace = false;
        var sets = new Dictionary<string, string>();
        var namedInputs = new Dictionary<string, string>();

        try
        {
            // The loop starts at index 1 because args[0] is the --run switch itself. Each option
            // that takes a value advances i past it, so a missing value throws
            // IndexOutOfRangeException, which is caught below as a usage error.
            for (var i = 1; i < args.Length; i++)
                switch (args[i])
                {
                    case "--direct": break;   // always on now
                    case "--input": input = args[++i]; break;
                    case "--output": output = args[++i]; break;
                    case "--check": checkOnly = true; break;
                    case "--launcher": launcher = true; break;
                    case "--free-space": freeSpace = true; break;
                    default:
                        // The text after the 8-character "--input-" prefix is the input id, so
                        // "--input-rom x.z64" stores namedInputs["rom"] = "x.z64". A bare
                        // "--input-" fails the length test and ends up rejected as an unexpected
                        // argument.
                        if (args[i].StartsWith("--input-") && args[i].Length > 8) namedInputs[args[i][8..]] = args[++i];
                        else if (args[i] == "--set")
                        {
                            // The split is at the first '=' only, so "A=b=c" gives key "A" and
                            // value "b=c". eq <= 0 rejects both a missing '=' and an empty key,
                            // and a repeated key keeps its last value.
                            var kv = args[++i];
                            var eq = kv.IndexOf('=');
                            if (eq <= 0) throw new ArgumentException("--set needs KEY=VALUE");
                            sets[kv[..eq]] = kv[(eq + 1)..];
                        }
                        else { if (id != null || args[i].StartsWith("--")) throw new ArgumentException("Unexpected argument: " + args[i]); id = args[i]; }
                        break;
                }
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException)
        {
            // Argument problems exit with code 2.
            Console.Error.WriteLine(e.Message); Console.Error.WriteLine(Usage);
            return 2;
        }

        // These checks run only after parsing, so options can come in any order. --check alone
        // needs no output folder.
        if (id == null || (output == null && !checkOnly))
        { Console.Error.WriteLine(Usage); return 2; }

        // Launcher mode returns before any of the paths, store or input work below. It needs
        // --output even when --check is also given.
        if (launcher)
        {
            if (output == null) { Console.Error.WriteLine(Usage); return 2; }
            return await LauncherMode.RunAsync(id, input, output, sets);
        }

        // The paths come first, then the runner files are extracted, then the store is opened.
        // paths.Runner is later handed to the RunRequest.
        var paths = AppPaths.Init(false);
        RunnerFiles.Extract(paths);
        var store = new RecipeStore(paths);
        Recipe recipe;
        // Import is used when id names an existing file or folder; otherwise the id is looked up
        // among installed recipes. Either failure exits with code 2.
        try
        {
            // A folder of your own isn't in the store yet: each run picks up its edits.
            recipe = File.Exists(id) || Directory.Exists(id)
                ? store.Import(id) : store.Find(id) ?? throw new ArgumentException("No installed recipe with id '" + id + "'.");
        }
        catch (Exception e) { Console.Error.WriteLine("Recipe error: " + e.Message); return 2; }

        Console.WriteLine($"Recipe:  {recipe.Name} v{recipe.Version}  ({recipe.Dir})");
        // Toolbox.Has only labels tools that are missing on disk; nothing is downloaded at this
        // point.
        var tools = Toolbox.For(recipe);
        Console.WriteLine("Tools:   " + string.Join(", ",
            tools.Select(t => t.Name + " " + t.Version + (Toolbox.Has(t) ? "" : " (to download)"))));

        var matches = new List<MatchedInput>();
        // input is set to "" so that the later input! uses are non-null for recipes with no
        // inputs.
        if (recipe.Inputs.Count == 0) { input = ""; Console.WriteLine("Inputs:  none needed"); }
        else
        {
            if (input == null)
            { Console.Error.WriteLine("This recipe needs --input " + (recipe.PicksFile ? "<the game file>." : "<folder with the game files>.")); return 2; }
            input = Path.GetFullPath(input);
            if (InputMatcher.PathProblem(recipe, input) is { } problem)
            { Console.Error.WriteLine(problem + " (" + input + ")"); return 2; }

            Console.WriteLine("Inputs:");
            // These stored values, with --set applied on top, only feed the matcher. The empty
            // dictionary passed to Effective means no variant values are in them yet.
            var stored = SettingsFile.Load(paths, recipe.Id);
            foreach (var kv in sets) stored[kv.Key] = kv.Value;   // a variant sets them, on the command line as in the window
            matches = await InputMatcher.MatchAsync(recipe, input, namedInputs,
                SettingsFile.Effective(recipe, stored, new Dictionary<string, string>()), new LineProgress(), CancellationToken.None);
            // Skipped matches aren't printed, but any match that isn't Ok, skipped or not, makes
            // the run exit with code 4.
            foreach (var m in matches.Where(m => !m.Skipped))
            {
                Console.WriteLine("  [" + (m.Ok ? "ok" : "!!") + "] " + m.Message);
                if (m.Detail != null) Console.WriteLine("       " + m.Detail);
            }
            if (matches.Any(m => !m.Ok)) return 4;
        }

        // Variant settings come from the matched file; then stored values, then --set.
        var fromFile = new Dictionary<string, string>();
        // When two matched files set the same key, the later match wins.
        foreach (var m in matches) foreach (var kv in m.Variant?.Set ?? new Dictionary<string, string>())
                fromFile[kv.Key] = kv.Value;
        // The settings are loaded again and --set is reapplied, so the merge with fromFile starts
        // from the stored values and the command-line overrides.
        var saved = SettingsFile.Load(paths, recipe.Id);
        foreach (var kv in sets) saved[kv.Key] = kv.Value;
        var settings = SettingsFile.Effective(recipe, saved, fromFile);

        Console.WriteLine("Settings:");
        var bad = false;
        // Every setting is checked and printed before the run stops, so all problems show up in
        // one run.
        foreach (var s in recipe.AllSettings())
        {
            var problemWith = s.Validate(settings[s.Key]);
            Console.WriteLine($"  {s.Key}={settings[s.Key]}" + (problemWith != null ? "   <-- " + problemWith : ""));
            bad |= problemWith != null;
        }
        if (bad) return 2;

        // --check without an output folder has no plan to make: the checks above are the result.
        if (output == null) { Console.WriteLine("Check passed."); return 0; }
        output = Path.GetFullPath(output);
        var plan = BuildPlan.Make(store, recipe, settings, matches, paths, output);
        Console.WriteLine("Plan:");
        foreach (var l in plan.Details(recipe).Split('\n')) Console.WriteLine("  " + l.TrimEnd('\r'));
        // --check ends after the plan is printed: no output folder is created and nothing is
        // built.
        if (checkOnly) { Console.WriteLine("Check passed."); return 0; }
        if (plan.Built)
        {
            Console.WriteLine("Already built from this recipe, game file and settings: nothing to do. Add --set CLEAN_BUILD=true to build anyway.");
            Console.WriteLine("RESULT: SUCCESS (up to date)");
            return 0;
        }
        Directory.CreateDirectory(output);
        // A build that was interrupted in the launcher can't mark itself; this one is for real.
        UpToDate.Forget(store, recipe, output);

        using var cts = new CancellationTokenSource();
        // e.Cancel = true keeps the process alive on Ctrl+C. The cancel then reaches the runner
        // through the token, and the report below is still written.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        var runner = new BuildRunner();
        runner.Line += Console.WriteLine;
        runner.Phase += p => Console.WriteLine("==> " + p);
        var started = DateTime.Now;
        var code = await runner.RunAsync(new RunRequest(recipe, input!, output, settings, matches, paths.Runner), cts.Token);
        // The report is written after every run, whether it succeeded, failed or was cancelled.
        var reportPath = ReportWriter.Write(new RunReport
        {
            Recipe = recipe, InputPath = input!, OutputDir = output, Settings = settings, Inputs = matches,
            Log = runner.Log, ExitCode = code, Cancelled = runner.Cancelled, Error = runner.LastError,
            SourceCommit = runner.SourceCommit, Started = started, Finished = DateTime.Now
        }, paths, null);
        // Only a successful build is recorded as up to date, together with its plan and how long
        // it took.
        if (code == 0) UpToDate.Remember(store, recipe, output, plan, runner.Published, DateTime.Now - started);
        Console.WriteLine(code == 0 ? "RESULT: SUCCESS" : "RESULT: FAILED: " + runner.LastError);
        Console.WriteLine("Report:  " + reportPath);
        // Cleanup runs only after a successful build. The size is measured before deleting so the
        // message can say how much was freed.
        if (code == 0 && freeSpace)
        {
            var before = await Cleanup.MeasureAsync(recipe);
            Console.WriteLine(await Cleanup.FreeAsync(recipe)
                ? "Deleted: about " + Cleanup.Text(before) + " of build files"
                : "Some build files couldn't be deleted.");
            UpToDate.ForgetBuildFiles(store, recipe);
        }
        // A positive runner code is passed through, and any other non-zero code becomes 1. For
        // example, 3 stays 3 and -1 becomes 1.
        return code == 0 ? 0 : (code > 0 ? code : 1);
    }

    // Normal finds print only when something changes; redirected, so does a progress bar.
    sealed class LineProgress : IProgress<string>
    {
        /// <summary>
        /// Holds the last line printed, so a value equal to the previous one is not printed again.
        /// </summary>
        string? last;
        public void Report(string value) { if (value != last) { last = value; Console.WriteLine("    " + value); } }
    }
}
