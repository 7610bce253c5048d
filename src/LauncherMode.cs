/*
 * Runs a recipe build without the interactive window and reports to a launcher through progress
 * lines on stdout and exit codes. RunAsync sets up the console writers and turns any escaped
 * exception into exit code 1. BuildAsync loads the recipe, asks for optional extra files, matches
 * the game input and layers the settings. It then skips builds that are already current, runs
 * BuildRunner, and feeds the runner's events into Report. Report and a once-a-minute heartbeat
 * share the static progress state under Gate. The exit codes are 0 when done, 2 for recipe, input
 * or setting problems, 3 when cancelled and 4 for the wrong game; a failed build exits with its
 * own code, or 1 if that code is not positive.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RecompCook;

/// <summary>
/// The same engine as the interactive window, running quietly: progress lines on stdout,
/// human-readable messages on stderr, exit codes that tell the launcher which page to show.
/// </summary>
public static class LauncherMode
{
    /// <summary>
    /// Matches counters such as "[3/10]" at the start of a build tool's line, with leading spaces
    /// allowed.
    /// </summary>
    static readonly Regex CountRx = new(@"^\s*\[(\d+)/(\d+)\]", RegexOptions.Compiled);
    /// Keeps lines from the heartbeat timer and the main thread from interleaving.
    static readonly object Gate = new();

    // stdout and stderr are both written as UTF-8 without a BOM, flushed per line.
    public static async Task<int> RunAsync(string recipeArg, string? input, string? output,
        Dictionary<string, string> sets)
    {
        var utf8 = new UTF8Encoding(false);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });
        try { return await BuildAsync(recipeArg, input, output, sets); }
        catch (Exception ex)
        {
            // The full exception goes to last-error.txt, and a failure to write that file is
            // ignored so that the exit code still gets out.
            try { File.WriteAllText(Path.Combine(AppPaths.Init(true).Data, "last-error.txt"), ex.ToString()); } catch { }
            // A missing drive or a locked file is the same answer as full-screen mode, not
            // English pointing at a C# type name.
            var problem = ex is IOException or UnauthorizedAccessException
                ? "A file couldn't be read or written. Check that the disk isn't full and that no other program is using the game's files."
                : "Something unexpected went wrong.";
            return Fail(1, problem + " The details are in last-error.txt in the RecompCook-cache folder.");
        }
    }

    // Asks for each optional extra file whose switch wasn't set on the command line. A
    // remembered file that still exists, or a skip for this recipe version, is reused.
    static async Task<Dictionary<string, string>> AskExtraFilesAsync(Recipe r, RecipeStore store,
        string input, Dictionary<string, string> chosen, Dictionary<string, string> sets,
        Dictionary<string, string> answered)
    {
        var picked = new Dictionary<string, string>();
        var state = store.State.For(r.Id);
        // For each file, the checks run in this order: no switch or a switch set on the command
        // line, then a remembered file that still exists, then a skip recorded for this recipe
        // version, and only then the dialog.
        foreach (var spec in r.ExtraFiles)
        {
            var sw = ExtraInputDialog.SwitchFor(r, spec);
            if (sw is null || sets.ContainsKey(sw.Key)) continue;
            state.Files.TryGetValue(spec.Id, out var remembered);
            if (!string.IsNullOrEmpty(remembered) && File.Exists(remembered))
            {
                picked[spec.Id] = remembered;
                answered[sw.Key] = "true";
                continue;
            }
            if (state.Skipped.TryGetValue(spec.Id, out var skippedFor) && skippedFor == r.Version)
            {
                answered[sw.Key] = "false";
                continue;
            }
            string? problem = string.IsNullOrEmpty(remembered) ? null :
                "The file chosen last time isn't there any more: " + remembered;
            // Without a remembered file, start beside the game file.
            string? initial = string.IsNullOrEmpty(remembered) ? NextTo(spec, input) : remembered;
            // The dialog repeats until the user skips or picks a file that passes the check; each
            // retry shows why the last pick failed and opens at that pick.
            while (true)
            {
                Report(0.005, "Waiting for your answer in the Recomp Cook window");
                var file = ExtraInputDialog.Ask(r, spec, sw, initial, problem);
                if (file is null)
                {
                    // A skip is tied to the recipe version, so a new version asks again, and the
                    // remembered file is dropped.
                    state.Skipped[spec.Id] = r.Version;
                    state.Files.Remove(spec.Id);
                    answered[sw.Key] = "false";
                    break;
                }
                // input is already a full path, so both sides are compared as full paths, ignoring
                // case.
                if (string.Equals(Path.GetFullPath(file), input, StringComparison.OrdinalIgnoreCase))
                {
                    problem = "That's your game file. Choose the other one: " + spec.Label + ".";
                    initial = file;
                    continue;
                }
                Report(0.008, "Checking " + spec.Label);
                // This is a copy, so setting the switch to true for the trial does not reach the
                // caller's choices before the file is accepted.
                var asked = new Dictionary<string, string>(chosen) { [sw.Key] = "true" };
                var check = await InputMatcher.MatchAsync(r, input, new Dictionary<string, string> { [spec.Id] = file },
                    SettingsFile.Effective(r, asked, new Dictionary<string, string>()), new Texts(), default);
                var match = check.First(m => m.Spec == spec);
                if (match.Ok && !match.Skipped && match.FullPath is not null)
                {
                    state.Files[spec.Id] = file;
                    state.Skipped.Remove(spec.Id);
                    picked[spec.Id] = file;
                    answered[sw.Key] = "true";
                    break;
                }
                problem = match.Message;
                initial = file;
            }
            // Only files that went through the dialog reach this save; the earlier continues save
            // nothing.
            store.SaveState();
        }
        return picked;
    }

    // A file beside the game file that matches one of the spec's patterns (other than a
    // bare extension), to open the picker at.
    static string? NextTo(InputSpec spec, string input)
    {
        var folder = Path.GetDirectoryName(input);
        if (folder is null) return null;
        // Bare-extension patterns such as "*.bin" are left out because they match every file of
        // that type; the game file itself is never offered.
        foreach (var m in spec.Match.Where(m => !Regex.IsMatch(m, @"^\*\.[^*?/\\]+$")))
        {
            var rx = Glob.ToRegex(m);
            var hit = Directory.EnumerateFiles(folder)
                .FirstOrDefault(f => !string.Equals(Path.GetFullPath(f), input,
                    StringComparison.OrdinalIgnoreCase) && rx.IsMatch(Path.GetFileName(f)));
            // The first pattern with a hit wins, in the order the spec lists its patterns.
            if (hit is not null) return hit;
        }
        return null;
    }

    // Stdout is meant to be read line by line by the launcher: per-line flush, nothing
    // else on it. The human-readable text goes to stderr instead.
    static string text = "", printed = "";
    static double fraction;

    // Progress fractions: inputs checked, build tools ready.
    const double Checked = 0.05, ToolsReady = 0.2;

    sealed class Texts: IProgress<string>
    {
        /// <summary>
        /// All matcher messages report at 0.02, and because Report never lowers the fraction, any
        /// higher value already reached is kept.
        /// </summary>
        public void Report(string value) => LauncherMode.Report(0.02, value);
    }

    static void Report(double f, string t)
    {
        lock (Gate) // the timer's heartbeat from the thread pool too - see below
        {
            // Progress never goes back and stays within 0 to 1: Report(0.02) after 0.05 still
            // prints 0.050.
            fraction = Math.Clamp(Math.Max(f, fraction), 0, 1);
            text = t;
            var line = FormattableString.Invariant($"progress {fraction:0.000} {text}");
            // Identical lines are dropped here, which is why the heartbeat writes printed
            // directly.
            if (line == printed) return; // nothing new to say
            printed = line;
            Console.WriteLine(line);
        }
    }

    /// Messages for people go to stderr.
    static int Fail(int code, string message)
    {
        lock (Gate) Console.Error.WriteLine(message);
        return code;
    }

    static int WrongInput(Recipe r, string reason, string? recipeInput = null)
    {
        // Tells the launcher which file is wrong: an extra file by its id, else the game copy.
        var which = recipeInput != null && r.ExtraFiles.Any(x => x.Id == recipeInput) ? recipeInput : "game";
        lock (Gate) Console.WriteLine("wrong-input " + which + " " + reason);
        // The wrong-input line on stdout is followed by the reason on stderr and exit code 4.
        return Fail(4, reason);
    }

    static async Task<int> BuildAsync(string recipeArg, string? input, string? output,
        Dictionary<string, string> sets)
    {
        Report(0, "Getting ready");
        // It first fires a minute after the start and then once each minute, and it is disposed
        // when BuildAsync returns.
        using var alive = new Timer(_ =>
        {
            // Repeats the last progress line so the launcher sees the build is still alive.
            lock (Gate)
            {
                Console.WriteLine(printed);
            }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        var paths = AppPaths.Init(true);
        RunnerFiles.Extract(paths);
        Recipe r;
        RecipeStore store;
        try
        {
            store = new RecipeStore(paths);
            // An argument that names an existing file or folder is imported; anything else is
            // looked up as a stored recipe, and a miss ends with exit code 2 and its message.
            r = File.Exists(recipeArg) || Directory.Exists(recipeArg)
                ? store.Import(recipeArg)
                : store.Find(recipeArg) ?? throw new ArgumentException("The recipe isn't there.");
        }
        catch (Exception ex)
        {
            // A file that can't be read is a problem with the folder, not with the recipe,
            // so no details are given for it.
            return Fail(2, "This game's recipe couldn't be read" +
                (ex is IOException or UnauthorizedAccessException ? "." : ": " + ex.Message));
        }
        var matches = new List<MatchedInput>();
        var answered = new Dictionary<string, string>();
        // A recipe without inputs skips matching, so matches and answered stay empty and the build
        // gets an empty input path.
        if (r.Inputs.Count > 0)
        {
            if (input is null) return Fail(2, "Choose your copy of the game first.");
            input = Path.GetFullPath(input);
            // Paths the build can't use are refused before anything is read.
            if (InputMatcher.PathProblem(r, input) is { } where)
                return WrongInput(r, where);
            var chosen = SettingsFile.Load(paths, r.Id);
            // Command-line values win over saved ones, and the extra-file answers below win over
            // both.
            foreach (var (k, v) in sets) chosen[k] = v;
            // Optional extra files are asked for before matching, unless their switch was set.
            var picked = await AskExtraFilesAsync(r, store, input, chosen, sets, answered);
            foreach (var (k, v) in answered) chosen[k] = v;
            matches = await InputMatcher.MatchAsync(r, input, picked,
                SettingsFile.Effective(r, chosen, new Dictionary<string, string>()), new Texts(), default);
            if (matches.FirstOrDefault(m => !m.Ok) is { } bad)
                return WrongInput(r, bad.Message, bad.Spec.Id);
        }
        // Settings that the matched variants fix override the user's choices.
        var overrides = new Dictionary<string, string>();
        foreach (var m in matches)
            foreach (var (k, v) in m.Variant?.Set ?? new Dictionary<string, string>()) overrides[k] = v;
        var chosenSettings = SettingsFile.Load(paths, r.Id);
        foreach (var (k, v) in sets) chosenSettings[k] = v;
        foreach (var (k, v) in answered) chosenSettings[k] = v;
        // The layers are the saved settings, then the command-line values, then the extra-file
        // answers, with variant overrides on top.
        var settings = SettingsFile.Effective(r, chosenSettings, overrides);
        // The build stops at the first setting that fails validation, with exit code 2.
        foreach (var s in r.AllSettings())
            if (s.Validate(settings[s.Key]) is { } why)
                return Fail(2, $"Setting '{s.Label}' {why}.");
        output = Path.GetFullPath(output);
        var fingerprint = UpToDate.Fingerprint(r, settings, matches, paths);
        // When the stored fingerprint for this output still matches, the build is skipped and the
        // exit code is 0.
        if (UpToDate.IsCurrent(store, r, output, fingerprint, settings))
        {
            // The "Done." page has to say something, and "go play" is no better here.
            Report(1, "Already built from this recipe and your copy: nothing to do");
            return 0;
        }
        if (!DirectDialog.Agreed(r, store))
        {
            Report(0.04, "Waiting for your answer in the Recomp Cook window");
            // Declining ends the run with exit code 3.
            if (!DirectDialog.Ask(r, store, null)) return Fail(3, "The build was cancelled. Nothing was downloaded.");
        }
        Directory.CreateDirectory(output);
        var plan = BuildPlan.Make(store, r, settings, matches, paths, output);
        // Until this build succeeds, the output no longer counts as up to date.
        UpToDate.Forget(store, r, output);
        var runner = new BuildRunner();
        var from = Checked; var to = ToolsReady; var doing = "Getting the build tools (slow the first time)";
        // Maps setup progress onto the range 0.05 to 0.2: a done of 0.5 reports 0.125.
        runner.Setup += (done, t) => Report(Math.Round(Checked + (ToolsReady - Checked) * done, 3), t);
        Report(from, doing);
        runner.Step += (n, total, name) =>
        {
            // The steps share 0.8 equally after 0.2: with 4 steps each gets 0.2, so step 2 runs
            // from 0.4 to 0.6.
            var slice = 0.8 / Math.Max(total, 1);
            from = ToolsReady + (n - 1) * slice;
            to = from + slice;
            doing = name;
            Report(from, doing);
        };
        runner.Line += line =>
        {
            var m = CountRx.Match(line);
            // Until the first step starts, from is still 0.05, so counters in the setup output are
            // ignored.
            if (!m.Success || from < ToolsReady) return;
            var done = double.Parse(m.Groups[1].Value);
            var of = double.Parse(m.Groups[2].Value);
            // A count beyond its total is ignored; in step 2 of 4, "[3/10]" reports 0.4 + 0.2 ×
            // 0.3 = 0.46.
            if (of > 0 && done <= of) Report(Math.Round(from + (to - from) * done / of, 2), doing);
        };
        var started = DateTime.Now;
        var code = await runner.RunAsync(new RunRequest(r, input ?? "", output, settings, matches, paths.Runner), default);
        // For anyone who needs to see the build tools' (much larger) own output.
        ReportWriter.Write(new RunReport { Recipe = r, InputPath = input ?? "", OutputDir = output, Settings = settings, Inputs = matches,
            Log = runner.Log, ExitCode = code, Cancelled = runner.Cancelled, Error = runner.LastError,
            SourceCommit = runner.SourceCommit, Started = started, Finished = DateTime.Now },
            paths, Path.Combine(paths.Data, "report"));
        if (code == 0)
        {
            // Remembers what was built, so the next run can skip it.
            UpToDate.Remember(store, r, output, plan, runner.Published, DateTime.Now - started);
            Report(0.99, "Keep the build files? Answer in the Recomp Cook window");
            var bytes = await Cleanup.MeasureAsync(r);
            // Nobody may be watching an unattended machine: without an answer the dialog
            // closes after a minute and the files stay.
            var setup = UpToDate.SettingsProgram(r, output);
            // With no owner the dialog is topmost, and after 60 seconds without an answer it
            // closes and the files stay; the settings box shows only when a settings program was
            // found.
            var answer = KeepDialog.Ask(r.Name, bytes, null, keepAfter: 60, setup is not null);
            if (answer.Delete)
            {
                Report(0.99, "Deleting the build files");
                await Cleanup.FreeAsync(r);
                UpToDate.ForgetBuildFiles(store, r);
            }
            if (answer.OpenSettings && setup is not null)
            {
                Report(0.99, "Waiting for the game's settings to be closed");
                GameSettings.Open(setup, true);
            }
            // Done is reported only after the cleanup and the settings call above have returned.
            Report(1, "Done");
            return 0;
        }
        // The build's own error goes to stderr first, then the pointer to the log.
        Fail(code, runner.LastError ?? "The build failed.");
        return Fail(code > 0 ? code : 1, "The full log is build.log in RecompCook-cache\\report, inside this game's folder.");
    }
}
