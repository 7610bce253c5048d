/*
 * Unpacks the runner scripts embedded in the app into the data folder's runner subfolder, and
 * reads and writes each recipe's settings as KEY=value lines in a .env file.
 * SettingsFile.Effective combines locked values, saved values and defaults into the values one
 * build uses. Load and Effective only read, while Save rewrites the whole file from the recipe's
 * current settings.
 */
using System.IO;
using System.Reflection;

namespace RecompCook;

/// <summary>Writes the embedded runner files into our data folder.</summary>
public static class RunnerFiles
{
    public static void Extract(AppPaths p)
    {
        var asm = typeof(RunnerFiles).Assembly;
        // Only resources whose names start with "runner." are written, with that prefix removed:
        // "runner.common.sh" becomes common.sh. Files already there are overwritten on each call.
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith("runner.")))
        {
            using var src = asm.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(src);
            // Line endings must stay LF so bash reads them fine.
            var content = reader.ReadToEnd().Replace("\r\n", "\n");
            // UTF8Encoding(false) writes no byte-order mark, so the first bytes of each script are
            // its own text.
            File.WriteAllText(Path.Combine(p.Runner, name["runner.".Length..]), content,
                              new System.Text.UTF8Encoding(false));
        }
    }
}

/// <summary>A recipe's saved settings, as one .env file per recipe holding KEY=value lines.</summary>
public static class SettingsFile
{
    /// <summary>
    /// The recipe id becomes the file name; RecipeLoader only accepts ids made of lowercase
    /// letters, digits, '.', '_' and '-'.
    /// </summary>
    public static string PathFor(AppPaths p, string id) => Path.Combine(p.Settings, id + ".env");

    public static Dictionary<string, string> Load(AppPaths p, string id)
    {
        var values = new Dictionary<string, string>();
        var file = PathFor(p, id);
        // With no file, every setting later falls back to its default in Effective.
        if (!File.Exists(file)) return values;
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var eq = line.IndexOf('=');
            // The split is at the first '=', so values may contain '='. Lines with no key or no
            // '=' are skipped, and a repeated key keeps its last value: "MODE = fast" gives MODE →
            // "fast".
            if (eq > 0) values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return values;
    }

    /// <summary>
    /// Writes a line for every setting in AllSettings, including the built-in ones, and drops any
    /// key in values that the recipe doesn't define, so hand-added keys are lost on save.
    /// </summary>
    public static void Save(AppPaths p, Recipe r, IReadOnlyDictionary<string, string> values)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# Settings for {r.Name}.");
        sb.AppendLine("# Recomp Cook keeps this file up to date; you can also edit it by hand.");
        foreach (var s in r.AllSettings())
        {
            sb.AppendLine();
            sb.AppendLine($"# {s.Label}: {s.Description}");
            if (s.Type == "choice")
                sb.AppendLine($"# Allowed: {string.Join(" | ", s.Options.Select(o => o.Value))}");
            if (s.Type == "bool")
                sb.AppendLine("# Allowed: true | false");
            // When the key is absent, v stays null and the setting's default is written.
            values.TryGetValue(s.Key, out var v);
            sb.AppendLine($"{s.Key}={v ?? s.Default}");
        }
        File.WriteAllText(PathFor(p, r.Id), sb.ToString());
    }

    /// <summary>The value each setting has for a build: a locked value first, then the saved
    /// one, then the setting's default.</summary>
    public static Dictionary<string, string> Effective(Recipe r, IReadOnlyDictionary<string, string> stored,
                                                      IReadOnlyDictionary<string, string>? locked)
    {
        // Only keys from AllSettings are filled in. For example, with MODE=fast saved and
        // MODE=slow locked, the result is slow, and a setting found in neither gets its default.
        var values = new Dictionary<string, string>();
        foreach (var s in r.AllSettings())
        {
            if (locked != null && locked.TryGetValue(s.Key, out var fixedValue))
                values[s.Key] = fixedValue;
            else if (stored.TryGetValue(s.Key, out var saved))
                values[s.Key] = saved;
            else
                values[s.Key] = s.Default;
        }
        return values;
    }
}
