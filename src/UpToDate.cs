/*
 * Tells whether an output folder already holds what a build would make, and records each
 * successful build. Parts names everything a build depends on: settings, inputs, the recipe's
 * files, the runner scripts, the app's version and the parts of recipe.json that steps name.
 * A folder is current when its record has the same fingerprint over those parts and everything
 * the build published is still there. Records live in the RecipeStore's state: Builds per output
 * folder, and BuildFiles["direct"] for the steps that live in the build files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RecompCook;

/// <summary>What a build depends on, and whether a folder already holds that build.</summary>
public static class UpToDate
{
    /// <summary>The named parts a build depends on, under the names BuildPlan reads.</summary>
    public static Dictionary<string, string> Parts(Recipe r, IReadOnlyDictionary<string, string> settings,
        IEnumerable<MatchedInput> inputs, AppPaths paths)
    {
        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in settings) parts["setting " + k] = v;
        // An optional input with no file has no part at all.
        foreach (var m in inputs.Where(m => m.FullPath is not null))
        {
            parts["input " + m.Spec.Id] = Hash(m.Hashes);
            parts["input-path " + m.Spec.Id] = m.FullPath;
        }
        foreach (var file in Directory.GetFiles(r.Dir, "*", SearchOption.AllDirectories))
            parts["recipe " + Path.GetRelativePath(r.Dir, file).Replace('\\', '/')] = FileHash(file);
        foreach (var file in Directory.GetFiles(paths.Runner))
            parts["runner " + Path.GetFileName(file)] = FileHash(file);
        parts["app"] = AppInfo.Version;

        // "recipe.json NAME" is the JSON text of that top-level entry, so only what it holds counts.
        var named = r.Steps.SelectMany(s => s.DependsOn).Where(d => d.StartsWith("recipe.json ")).Distinct().ToList();
        if (named.Count > 0)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(r.Dir, "recipe.json")),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            foreach (string name in named)
            {
                var found = doc.RootElement.EnumerateObject()
                    .FirstOrDefault(p => string.Equals(p.Name, name[12..], StringComparison.OrdinalIgnoreCase));
                if (found.Value.ValueKind != JsonValueKind.Undefined) parts[name] = found.Value.GetRawText();
            }
        }
        return parts;
    }

    /// <summary>One hash of named values, the same whatever order they come in.</summary>
    public static string Hash(IEnumerable<KeyValuePair<string, string>> values)
    {
        var text = new StringBuilder();
        foreach (var (k, v) in values.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            text.Append(k).Append('\0').Append(v).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }

    static string FileHash(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

    public static string Fingerprint(IReadOnlyDictionary<string, string> parts) => Hash(parts);

    public static string Fingerprint(Recipe r, IReadOnlyDictionary<string, string> settings,
        IEnumerable<MatchedInput> matches, AppPaths paths) => Fingerprint(Parts(r, settings, matches, paths));

    /// <summary>The key of an output folder in RecipeState.Builds: its full path.</summary>
    public static string Key(string output) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(output));

    /// <summary>True when this folder was built with this fingerprint and all it published is still
    /// there; "Clean build" always builds.</summary>
    public static bool IsCurrent(RecipeStore store, Recipe r, string output, string fingerprint,
        IReadOnlyDictionary<string, string> settings)
    {
        if (settings.TryGetValue(BuiltIn.CleanBuild, out string? clean) && clean == "true") return false;
        return store.State.For(r.Id).Builds.TryGetValue(Key(output), out BuildRecord? last)
            && last.Fingerprint == fingerprint
            && last.Items.All(i => File.Exists(Path.Combine(output, i)) || Directory.Exists(Path.Combine(output, i)));
    }

    /// <summary>Notes a successful build: what the folder holds, what the build files hold, and how
    /// long the redone steps took.</summary>
    public static void Remember(RecipeStore store, Recipe r, string output, BuildPlan plan,
        IEnumerable<string> published, TimeSpan took)
    {
        var state = store.State.For(r.Id);
        var parts = new Dictionary<string, string>(plan.Parts);
        state.Builds[Key(output)] = new BuildRecord
        {
            Fingerprint = plan.Fingerprint, Built = DateTime.Now, Items = published.ToList(),
            Steps = plan.Steps.ToDictionary(s => s.Step.Id, s => s.Key), Parts = parts,
        };
        state.BuildFiles["direct"] = new BuildRecord
        {
            Fingerprint = plan.Fingerprint, Built = DateTime.Now, Parts = parts,
            Steps = plan.Steps.Where(s => s.Step.InBuildFiles).ToDictionary(s => s.Step.Id, s => s.Key),
        };
        state.Times[plan.TimesKey] = took.TotalSeconds;
        store.SaveState();
    }

    public static void Forget(RecipeStore store, Recipe r, string output)
    {
        store.State.For(r.Id).Builds.Remove(Key(output));
        store.SaveState();
    }

    public static void ForgetBuildFiles(RecipeStore store, Recipe r)
    {
        store.State.For(r.Id).BuildFiles.Remove("direct");
        store.SaveState();
    }

    /// <summary>The recipe's settings program in the built folder, or null when it isn't there.</summary>
    public static string? SettingsProgram(Recipe r, string output)
    {
        if (string.IsNullOrWhiteSpace(r.SettingsProgram)) return null;
        string program = Path.GetFullPath(Path.Combine(output, r.SettingsProgram));
        return File.Exists(program) ? program : null;
    }
}
