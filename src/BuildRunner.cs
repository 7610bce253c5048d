/*
 * Runs one recipe build through DirectBuild, passing the recipe, settings and matched inputs as
 * name/value variables, and turns its output into events. Each line given to Handle has its ANSI
 * escapes stripped and is checked for ## directives. These become step events, the first error,
 * the source commit or published paths; other lines go to Line and to a locked log. RunAsync
 * returns the engine's exit code, or -1 with Cancelled set once the token fires, and leaves a
 * user-facing LastError on failure.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace RecompCook;

/// <summary>
/// Runs a recipe's build through the direct build engine and reports progress.
/// </summary>
public sealed class BuildRunner
{
    /// <summary>
    /// gate guards log so Log can hand out a copy while lines are still being added.
    /// </summary>
    private readonly object gate = new();
    private readonly List<string> log = new();

    public event Action<string>? Line;                     // raw build output (after we consume ##directives)
    public event Action<string>? Phase;                    // high-level status
    public event Action<int, int, string>? Step;           // (n, total, label)
    public event Action<double, string>? Setup;            // progress while the build tools are set up

    public string? LastError { get; private set; }
    public string? SourceCommit { get; private set; }
    public bool Cancelled { get; private set; }
    public IReadOnlyList<string> Log { get { lock (gate) return log.ToList(); } }

    private void Emit(string s)
    {
        lock (gate) log.Add(s);
        Line?.Invoke(s);
    }

    private void Handle(string raw)
    {
        // Escapes are removed before matching, so a coloured directive still starts with ##.
        string s = Ansi.Replace(raw, "");
        if (s.StartsWith("##"))
        {
            var m = StepRx.Match(s);
            if (m.Success)
            {
                // Example: "##step 3/7 Compiling" raises Step(3, 7, "Compiling") and logs "===
                // Step 3/7: Compiling".
                int n = int.Parse(m.Groups[1].Value), total = int.Parse(m.Groups[2].Value);
                Step?.Invoke(n, total, m.Groups[3].Value);
                Emit($"=== Step {n}/{total}: {m.Groups[3].Value}");
                return;
            }
            // Only the first ##error becomes LastError, but every one is logged; s[8..] drops the
            // "##error " prefix.
            if (s.StartsWith("##error ")) { LastError ??= s[8..]; Emit("ERROR: " + s[8..]); return; }
            if (s.StartsWith("##warn ")) { Emit("WARNING: " + s[7..]); return; }
            if (s.StartsWith("##source ")) { SourceCommit = s[9..].Trim(); Emit("Source commit: " + SourceCommit); return; }
            // Published is locked on itself rather than gate.
            if (s.StartsWith("##published ")) { lock (Published) Published.Add(s[12..].Trim()); return; }
            // ##done is dropped; other ## lines fall through and are logged unchanged.
            if (s == "##done") return;
        }
        Emit(s);
    }

    /// <summary>Paths the build reported as the outputs it finished — already in place, so the
    /// window can offer them immediately.</summary>
    public List<string> Published { get; } = new();

    public async Task<int> RunAsync(RunRequest q, CancellationToken ct)
    {
        var recipe = q.Recipe;
        Emit($"Recomp Cook {AppInfo.Version}: {recipe.Name} v{recipe.Version}");

        // Starting at 1 means an exception before the engine returns still reports failure.
        int rc = 1;
        try
        {
            Phase?.Invoke("Preparing the build tools…");
            // Every recipe goes through the direct broker.
            rc = await DirectBuild.RunAsync(q, Variables(q),
                (f, t) => Setup?.Invoke(f, t),
                t => Phase?.Invoke(t),
                Emit, Handle, ct);
            // Cancellation is checked before the exit code, so a non-zero code caused by the kill
            // counts as cancelled, not failed.
            if (ct.IsCancellationRequested) return Cancel();
            if (rc != 0 && LastError is null)
                LastError = $"The build failed (exit code {rc}).";
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // A job the user cancelled is not a failed job, whatever the engine threw on the way down.
            return Cancel();
        }
        catch (InvalidDataException ex) { LastError = ex.Message; }
        catch (Exception ex)
        {
            // The full exception goes to the log, while LastError gets plain advice chosen by
            // exception type.
            Emit(ex.ToString());
            LastError = ex is IOException or UnauthorizedAccessException
                ? "A file couldn't be read or written. Check that the disk isn't full and that no virus scanner is blocking the build tools."
                : "The build tools couldn't be started. A virus scanner may be blocking them.";
        }

        // On failure, the final log line restates the error; a cancelled run has already returned.
        if (rc != 0 && LastError is not null) Emit("ERROR: " + LastError);
        return rc;
    }

    private int Cancel()
    {
        Cancelled = true;
        Emit("Cancelled.");
        return -1;
    }

    /// <summary>
    /// Yields recipe identity first, then every setting, then each input that has a file. An input
    /// with id "main" yields INPUT_MAIN, INPUT_MAIN_VARIANT, INPUT_MAIN_SHA1 and INPUT_MAIN_HOST.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Variables(RunRequest q)
    {
        var recipe = q.Recipe;
        yield return KV("RECIPE_ID", recipe.Id);
        yield return KV("RECIPE_VERSION", recipe.Version);
        yield return KV("RECIPE_REPO", recipe.Source.Repo);
        yield return KV("RECIPE_COMMIT", recipe.Source.Commit);
        foreach (var kv in q.Settings) yield return KV(kv.Key, kv.Value);
        // An optional input with no file has no path at all.
        foreach (var m in q.Inputs.Where(m => m.RelPath is not null && m.FullPath is not null))
        {
            string name = "INPUT_" + m.Spec.Id.ToUpperInvariant();
            // The path passes through DirectBuild.Slashes here, while the _HOST variable keeps
            // FullPath unchanged.
            yield return KV(name, DirectBuild.Slashes(m.FullPath));
            // A missing variant or sha1 hash yields a null value.
            yield return KV(name + "_VARIANT", m.Variant?.Label);
            yield return KV(name + "_SHA1", m.Hashes.TryGetValue("sha1", out var sha) ? sha : null);
            // The same path in Windows form.
            yield return KV(name + "_HOST", m.FullPath);
        }
    }

    /// <summary>
    /// The null-forgiving operator passes null values through unchanged.
    /// </summary>
    internal static KeyValuePair<string, string> KV(string k, string? v) => new(k, v!);

    private static readonly Regex Ansi = new(@"\x1B\[[0-9;?]*[ -/]*[@-~]", RegexOptions.Compiled);
    /// <summary>
    /// The label group may be empty, so "##step 2/5" gives the label "".
    /// </summary>
    private static readonly Regex StepRx = new(@"^##step (\d+)/(\d+) ?(.*)$", RegexOptions.Compiled);
}
