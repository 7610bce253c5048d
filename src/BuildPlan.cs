/*
 * Plans a run without running it: Make gets the current parts and fingerprint from UpToDate and
 * returns a finished plan at once when the folder is current. Otherwise it walks the recipe's
 * steps that apply to these settings and compares each step's key with the last record, collecting
 * readable reasons through Changes. It then picks a time: a range when a step is unsure, the time
 * this folder measured for the same redone steps, or the recipe's estimate. Copy attaches that
 * time, because the properties are init-only. Headline and Details turn the finished plan into
 * text.
 */
using System.IO;
using System.Text;

namespace RecompCook;

/// <summary>What Run will do in this folder, before doing it.</summary>
public sealed class BuildPlan
{
    public string Fingerprint { get; init; } = "";
    public IReadOnlyDictionary<string, string> Parts { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Make sets this to "direct" on both of its paths, and it is the first segment of TimesKey.
    /// </summary>
    public string Route { get; init; } = "";           // "direct"
    public bool Built { get; init; }                   // nothing to do
    public bool First { get; init; }                   // never built here
    public bool Clean { get; init; }
    public IReadOnlyList<StepPlan> Steps { get; init; } = Array.Empty<StepPlan>();
    public IReadOnlyList<string> Other { get; init; } = Array.Empty<string>();   // parts that changed and no step uses

    public IEnumerable<StepPlan> Redo => Steps.Where(s => s.Redo);
    public bool Unsure => Steps.Any(s => s.Unsure);      // a step may be needed, but it isn't known yet

    /// <summary>"about 40 minutes", or a range "about 10 minutes, or about 40 if needed" when a step is unsure, and
    /// null when nothing is left to do.</summary>
    public string? Time { get; init; }

    /// <summary>True when the time is what this folder really took on the last build; false when it's the recipe's own estimate.</summary>
    public bool Measured { get; init; }

    /// <summary>What to remember a build's time under: the route, then exactly which parts were redone.</summary>
    public string TimesKey => Route + "|" + string.Join(",", Redo.Select(s => s.Step.Id));

    /// <summary>Plan this run. Pure: it reads the filesystem to compare, never writes anything.</summary>
    public static BuildPlan Make(RecipeStore store, Recipe r, IReadOnlyDictionary<string, string> settings,
        IEnumerable<MatchedInput> inputs, AppPaths paths, string output)
    {
        var parts = UpToDate.Parts(r, settings, inputs, paths);
        string fingerprint = UpToDate.Fingerprint(parts);
        var state = store.State.For(r.Id);
        // Only the exact value "true" counts, so "True" or "1" leaves Clean off.
        bool clean = settings.TryGetValue(BuiltIn.CleanBuild, out string? c) && c == "true";

        // The early return carries no steps and a null Time, so Headline reports that Run has
        // nothing to do.
        if (UpToDate.IsCurrent(store, r, output, fingerprint, settings))
            return new BuildPlan { Fingerprint = fingerprint, Parts = parts, Route = "direct", Built = true };

        // The record of the last build into this output folder; it stays null when there is none.
        state.Builds.TryGetValue(UpToDate.Key(output), out BuildRecord? previous);

        // What the build files hold, against what they were last built to hold.
        state.BuildFiles.TryGetValue("direct", out BuildRecord? held);
        // A build-files record whose work folder is gone is ignored, so the steps in the build
        // files fall through to the "deleted" or "first build" reasons.
        if (held is not null && !Directory.Exists(DirectBuild.WorkDir(r))) held = null;

        var steps = new List<StepPlan>();
        foreach (BuildStep step in r.Steps.Where(s => s.AppliesTo(settings)))
        {
            // Compared below with the key this step had in the last record, so any change to a
            // value it depends on makes the keys differ.
            string key = StepKey(step, parts);
            // Steps that live in the build files are judged against the build-files record; all
            // other steps are judged against this output folder's record.
            BuildRecord? last = step.InBuildFiles ? held : previous;
            var reasons = new List<string>();

            bool hereUnsure = false;

            // Clean outranks every other check, so each applying step gets a reason and is redone.
            if (clean) reasons.Add("Clean build is ticked");
            else if (last is null && step.InBuildFiles && Directory.Exists(DirectBuild.WorkDir(r)))
            {
                // The work folder exists but nothing says what it holds, so the step is redone but
                // marked unsure, and the time becomes a range.
                hereUnsure = true;
                reasons.Add("Recomp Cook hasn't noted yet what the build files hold");
            }
            else if (last is null)
            {
                // Any record for this recipe tells a deletion apart from a first build. For
                // example, a build-files record dropped above still counts here, so the reason
                // reads "the build files were deleted".
                bool had = state.Builds.Count + state.BuildFiles.Count > 0;
                reasons.Add(step.InBuildFiles ? (had ? "the build files were deleted" : "first build") : "not built in this folder yet");
            }
            else if (last.Parts is null)
            {
                // Recorded by an older Recomp Cook, which didn't keep the names the steps depend on.
                hereUnsure = true;
                reasons.Add("built by an older Recomp Cook, which didn't note this");
            }
            else if (!last.Steps.TryGetValue(step.Id, out string? before))
                reasons.AddRange(Changes(r, last.Parts, parts, (step.When ?? new Dictionary<string, string>()).Keys.Select(k => "setting " + k))
                                    .DefaultIfEmpty("not done in the last build"));
            else if (before != key)
                reasons.AddRange(Changes(r, last.Parts, parts, step.DependsOn.Select(PartName))
                                    .DefaultIfEmpty("something it depends on changed"));

            // A step is redone exactly when at least one reason was collected. The generic
            // fallbacks cover keys that differ while Changes finds nothing to put into words.
            steps.Add(new StepPlan(step, key, reasons.Count > 0, reasons, hereUnsure));
        }

        // Parts that changed since the last build in this folder and that no step depends on.
        var stepParts = r.Steps.SelectMany(s => s.DependsOn.Select(PartName)).ToHashSet(StringComparer.Ordinal);
        // Uses the union of old and new part names, minus those that any recipe step depends on,
        // including steps that don't apply now. The list is empty when the folder has no earlier
        // parts.
        List<string> other = previous?.Parts is null ? new()
            : Changes(r, previous.Parts, parts, parts.Keys.Concat(previous.Parts.Keys).Distinct().Where(k => !stepParts.Contains(k))).ToList();
        // First needs no record for this folder and every applying step redone for sure. With no
        // applying steps at all, All is true.
        var plan = new BuildPlan { Fingerprint = fingerprint, Parts = parts, Route = "direct", Clean = clean, Steps = steps, Other = other,
            First = previous == null && steps.All(s => s.Redo && !s.Unsure) };

        // With an unsure step the time is a range: without it, or with it if it turns out to be needed.
        if (steps.Where(s => s.Unsure).ToList() is { Count: > 0 } unsure)
        {
            // The upper end of the range is the first non-empty time among all redone steps, in
            // step order, unsure ones included.
            string? ifNeeded = steps.Where(s => s.Redo).Select(s => s.Step.Time)
                                   .FirstOrDefault(t => t.Length > 0);
            // The lower end comes only from redone steps that are sure, falling back to the
            // recipe's quick time.
            string? known = steps.Where(s => s.Redo && !s.Unsure).Select(s => s.Step.Time).FirstOrDefault(t => t.Length > 0) ?? r.QuickTime;
            // Example: an unsure step of "about 40 minutes" with no sure step and a quick time of
            // "about 10 minutes" gives "about 10 minutes, or about 40 minutes if needed". When the
            // two ends are equal, or one is missing, a single value is shown.
            return Copy(plan, known is not null && ifNeeded is not null && known != ifNeeded ? known + ", or " + ifNeeded + " if needed" : ifNeeded ?? known, false);
        }

        // What the same steps took last time replaces the recipe's estimate.
        if (state.Times.TryGetValue(plan.TimesKey, out double secs))
            return Copy(plan, Duration(secs), true);

        // The estimate is the first non-empty time of a redone step, not a sum of all of them.
        string? time = plan.Redo.Select(s => s.Step.Time).FirstOrDefault(t => t.Length > 0);
        return Copy(plan, time ?? r.QuickTime, false);
    }

    /// <summary>
    /// Every property except Time and Measured is carried over unchanged.
    /// </summary>
    static BuildPlan Copy(BuildPlan p, string? time, bool measured) => new()
    {
        Fingerprint = p.Fingerprint, Parts = p.Parts, Route = p.Route, Built = p.Built,
        First = p.First, Clean = p.Clean, Steps = p.Steps, Other = p.Other, Time = time, Measured = measured,
    };

    /// <summary>The name a step depends on is a recorded part's name when that is what it is: "setting NAME",
    /// "input ID" or "recipe.json FILE". Every other name is a file of the recipe.</summary>
    public static string PartName(string dependsOn)
        => dependsOn.StartsWith("setting ") || dependsOn.StartsWith("input ") || dependsOn.StartsWith("recipe.json ")
            ? dependsOn
            : "recipe " + dependsOn.Replace('\\', '/');

    /// <summary>
    /// Duplicate names are hashed once, and a part missing from the map hashes as "-". For example,
    /// "src\\a.c" becomes the part "recipe src/a.c".
    /// </summary>
    static string StepKey(BuildStep step, IReadOnlyDictionary<string, string> parts)
        => UpToDate.Hash(step.DependsOn.Select(PartName).Distinct()
            .Select(n => new KeyValuePair<string, string>(n, parts.TryGetValue(n, out string? v) ? v : "-")));

    /// <summary>What the two sets of parts differ over, in words; nothing when there is no earlier record.</summary>
    static IEnumerable<string> Changes(Recipe r, IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> now, IEnumerable<string> names)
    {
        if (before is null) yield break;
        var runner = false;
        var recipeFiles = new List<string>();
        // Ordinal sorting keeps the reasons in the same order from run to run.
        foreach (string name in names.Distinct().OrderBy(n => n, StringComparer.Ordinal))
        {
            before.TryGetValue(name, out string? was);
            now.TryGetValue(name, out string? cur);
            // Equal also covers a name absent from both maps.
            if (was == cur) continue;
            int space = name.IndexOf(' ');
            // The kind is the text before the first space. "setting GFX" gives kind "setting" and
            // rest "GFX"; a name without a space becomes the kind, with an empty rest.
            string kind = space > 0 ? name[..space] : name, rest = space > 0 ? name[(space + 1)..] : "";
            switch (kind)
            {
                // Recipe files are collected and reported once after the loop instead of one
                // reason each.
                case "recipe": recipeFiles.Add(rest); break;
                case "runner": runner = true; break;
                case "recipe.json": recipeFiles.Add("recipe.json (" + rest + ")"); break;
                case "app": yield return "a new Recomp Cook"; break;
                case "setting":
                    var sp = r.AllSettings().FirstOrDefault(x => x.Key == rest);
                    // The setting's label and shown values come from its spec when the recipe has
                    // one; otherwise the raw key is used.
                    yield return $"{sp?.Label ?? rest}: {Show(sp, was)} → {Show(sp, cur)}";
                    break;
                case "input":
                    string label = r.Inputs.FirstOrDefault(x => x.Id == rest)?.Label ?? rest;
                    yield return was is null ? label + ": added" : cur is null ? label + ": not used now" : label + ": a different file";
                    break;
                case "input-path":
                    string movedLabel = r.Inputs.FirstOrDefault(x => x.Id == rest)?.Label ?? rest;
                    // A path change is reported only when the input's own value is unchanged;
                    // otherwise the "input" entry already explains it.
                    if (was is not null && cur is not null && before.GetValueOrDefault("input " + rest) == now.GetValueOrDefault("input " + rest))
                        yield return movedLabel + ": moved";
                    break;
            }
        }
        // Example: six changed files list the first four, then " and 2 more".
        if (recipeFiles.Count > 0)
            yield return "the recipe changed: " + string.Join(", ", recipeFiles.Take(4)) + (recipeFiles.Count > 4 ? $" and {recipeFiles.Count - 4} more" : "");
        // Reported once, however many runner parts changed.
        if (runner) yield return "Recomp Cook's build scripts changed";
    }

    /// <summary>
    /// null shows "new", a bool shows "on" or "off", and an option shows its non-empty label. Any
    /// other value is shown as it is, or as "empty".
    /// </summary>
    static string Show(SettingSpec? s, string? v) => v == null ? "new"
        : s?.Type == "bool" ? (v == "true" ? "on" : "off")
        : s?.Options.FirstOrDefault(o => o.Value == v)?.Label is { Length: > 0 } l ? l : v.Length == 0 ? "empty" : v;

    /// <summary>"about 40 minutes" — what the estimates in recipes are written as.</summary>
    static string Duration(double secs)
        => secs < 90 ? $"about {Math.Max(10, Math.Round(secs / 10.0) * 10.0):0} seconds"
                     : $"about {Math.Round(secs / 60.0):0} minutes";

    /// <summary>One line: what the run will do.</summary>
    public string Headline
    {
        get
        {
            if (Built) return "Already built: Run has nothing to do.";
            string forTime = Time is null ? "" : ", " + Time;
            // Sure redone steps that live in the build files make the headline read "Long build";
            // without any, it reads "Quick build".
            var quick = Redo.Where(s => s.Step.InBuildFiles && !s.Unsure).ToList();
            // First is checked before the unsure case, but Make sets First only when no step is
            // unsure.
            if (First) return "First build" + forTime + ".";
            if (Redo.Any(s => s.Unsure)) return $"Build{forTime}. Not known yet whether \"{string.Join("\" and \"", Redo.Where(s => s.Unsure).Select(s => s.Step.Label))}\" is needed: Recomp Cook notes it from this build on.";
            // Shows only the first reason, taken from the redone steps before the other changed
            // parts.
            string? why = Redo.SelectMany(s => s.Reasons).Concat(Other).FirstOrDefault();
            return (quick.Count > 0 ? "Long build (" + string.Join(", ", quick.Select(s => s.Step.Label.ToLower(System.Globalization.CultureInfo.CurrentCulture))) + ")" : "Quick build") + forTime + (why is null ? "." : ": " + why + ".");
        }
    }

    /// <summary>Full report of the plan.</summary>
    public string Details(Recipe r)
    {
        var t = new StringBuilder();
        t.AppendLine(Headline).AppendLine();

        if (Built)
        {
            t.AppendLine("This folder was built from this recipe, these files and these settings, and nothing is missing.");
            return t.ToString();
        }

        foreach (StepPlan sp in Steps)
        {
            // The order of checks gives unsure steps "?" even though they are also redone.
            t.AppendLine((sp.Unsure ? "? " : sp.Redo ? "↻ " : "✔ ") + sp.Step.Label + (sp.Redo ? sp.Step.Time.Length > 0 ? " (" + sp.Step.Time + ")" : "" : ": kept"));
            foreach (string why in sp.Reasons) t.AppendLine("     because " + why);
        }
        // Compares steps by reference to list the recipe steps that AppliesTo left out.
        foreach (BuildStep unused in r.Steps.Where(x => Steps.All(s => s.Step != x)))
            t.AppendLine("– " + unused.Label + ": not needed with these settings");
        // The final assembly is always listed as redone, with the recipe's quick time when there
        // is one.
        t.AppendLine("↻ Put the game folder together and copy it" + (r.QuickTime != null ? " (" + r.QuickTime + ")" : ""));
        foreach (string why in Other) t.AppendLine("     because " + why);

        t.AppendLine();
        t.AppendLine(Time is null ? "" : (Measured ? "Time: " + Time + ", as the same build took on this PC last time." : "Time: " + Time + ", the recipe's estimate."));
        t.AppendLine("Your saves and the game's own settings stay as they are.");
        // TrimEnd drops the trailing newline, or the blank line left when Time is null.
        return t.ToString().TrimEnd();
    }
}
