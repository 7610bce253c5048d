/*
 * Defines the objects recipe.json is read into: the recipe with its source and steps, inputs with
 * hashed variants, and settings with options, plus the built-in settings every build gets.
 * Properties marked JsonIgnore are computed or filled in after reading, and are neither read from
 * nor written to JSON. AllSettings joins the recipe's settings to BuiltIn.For, and SettingsFile
 * and RecipeLoader work from that combined list. Steps and inputs check their "when" conditions
 * against a key-to-value settings dictionary. Variants are matched against a dictionary from
 * algorithm name to a hash computed from the file.
 */
using System.Text.Json.Serialization;

namespace RecompCook;

/// <summary>A recipe: its steps, settings and inputs, as read from recipe.json.</summary>
public sealed class Recipe
{
    /// <summary>
    /// A recipe that leaves this out counts as schema 1; RecipeLoader rejects every other number.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "1.0.0";
    public string Description { get; set; } = "";

    public string? Tested { get; set; }
    public string? Notes { get; set; }
    public string? SettingsProgram { get; set; }
    /// <summary>The recipe's own updates, as owner/name on GitHub.</summary>
    public string? Updates { get; set; }
    public string? QuickTime { get; set; }

    public RecipeSource Source { get; set; } = new();
    public List<InputSpec> Inputs { get; set; } = new();
    public List<SettingSpec> Settings { get; set; } = new();
    /// <summary>
    /// Build tool names; CanBuildDirect needs at least one, and each must pass Toolbox.Knows.
    /// </summary>
    public List<string> Direct { get; set; } = new();
    /// <summary>
    /// Steps keep their file order here, and RecipeLoader requires each id to be unique.
    /// </summary>
    public List<BuildStep> Steps { get; set; } = new();

    /// <summary>True when the recipe lists the build tools it needs and every one of them is
    /// on Cook's list.</summary>
    [JsonIgnore]
    public bool CanBuildDirect => Direct.Count > 0 && Direct.All(Toolbox.Knows);

    /// <summary>True when the first input is picked as a file and every further input is
    /// either optional or picked as a file too.</summary>
    [JsonIgnore]
    public bool PicksFile =>
        Inputs.Count >= 1
        && Inputs[0].Pick == "file"
        && Inputs.Skip(1).All(i => !i.Required || i.Pick == "file");

    /// <summary>The further inputs picked as files, when the recipe picks its first input as a file.</summary>
    [JsonIgnore]
    public IEnumerable<InputSpec> ExtraFiles =>
        PicksFile ? Inputs.Skip(1).Where(i => i.Pick == "file") : Enumerable.Empty<InputSpec>();

    /// <summary>Set when this recipe was opened from a linked dev folder.</summary>
    [JsonIgnore]
    public bool IsLinked { get; set; }

    /// <summary>
    /// A repo that is blank or only whitespace counts as none, so the REPO_REF setting is not
    /// offered and no commit is required.
    /// </summary>
    [JsonIgnore]
    public bool HasRepo => !string.IsNullOrWhiteSpace(Source.Repo);

    /// <summary>
    /// Set by RecipeLoader.Load to the absolute recipe folder, before validation, so build.sh and
    /// file dependencies resolve against it; recipe.json can't set it.
    /// </summary>
    [JsonIgnore]
    public string Dir { get; set; } = "";

    /// <summary>All settings the build sees: the recipe's own first, then the built-in ones.</summary>
    public IEnumerable<SettingSpec> AllSettings() => Settings.Concat(BuiltIn.For(this));

    /// <summary>
    /// With Name "Foo" and Version "1.2" this gives "Foo   (v1.2)", and a linked recipe gets "Foo
    /// (v1.2, dev folder)".
    /// </summary>
    public override string ToString() =>
        IsLinked ? $"{Name}   (v{Version}, dev folder)" : $"{Name}   (v{Version})";
}

/// <summary>One step of a recipe's build and what makes it run again.</summary>
public sealed class BuildStep
{
    public string Id { get; set; } = "";
    public bool InBuildFiles { get; set; }
    public string Label { get; set; } = "";
    /// <summary>What makes the step run again: a file in the recipe, "recipe.json ...",
    /// "input ID" or "setting KEY".</summary>
    public List<string> DependsOn { get; set; } = new();
    public string Time { get; set; } = "";
    /// <summary>The step only applies when every one of these settings has the given value.</summary>
    public Dictionary<string, string>? When { get; set; }

    /// <summary>
    /// A null When always applies, and so does an empty one, because All is true on no entries.
    /// Otherwise each key must be present, and values compare case-insensitively: When {MODE:
    /// "fast"} applies to MODE = "FAST" but not to a dictionary that lacks MODE.
    /// </summary>
    public bool AppliesTo(IReadOnlyDictionary<string, string> settings) =>
        When is null || When.All(kv => settings.TryGetValue(kv.Key, out var v)
                                       && string.Equals(v, kv.Value, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The source repository a recipe builds from, and the commit it builds.</summary>
public sealed class RecipeSource
{
    public string? Repo { get; set; }
    /// <summary>
    /// RecipeLoader requires this whenever Repo is set.
    /// </summary>
    public string? Commit { get; set; }
}

/// <summary>
/// One thing the player supplies, found by its Match patterns and accepted either by a hash check
/// against Variants or, with AnyFile, without one.
/// </summary>
public sealed class InputSpec
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>File name patterns the input is found by, such as "config.json" or "*.exe".</summary>
    public List<string> Match { get; set; } = new();

    /// <summary>True when the build can't continue without this input.</summary>
    public bool Required { get; set; } = true;

    /// <summary>How the player gives it: "folder" or "file".</summary>
    public string Pick { get; set; } = "folder";

    /// <summary>The versions the build accepts, each named and hashed.</summary>
    public List<InputVariant> Variants { get; set; } = new();

    /// <summary>The input accepts any file, without listed versions to check it against.</summary>
    public bool AnyFile { get; set; }

    /// <summary>The input only applies when every one of these settings has the given value.</summary>
    public Dictionary<string, string>? When { get; set; }

    /// <summary>
    /// Unlike BuildStep.AppliesTo, a null settings dictionary counts as applying, so every input is
    /// considered when no settings are known yet.
    /// </summary>
    public bool AppliesTo(IReadOnlyDictionary<string, string>? settings) =>
        When is null || settings is null
        || When.All(kv => settings.TryGetValue(kv.Key, out var v)
                          && string.Equals(v, kv.Value, StringComparison.OrdinalIgnoreCase));

    /// <summary>The endings to match, for a file dialog's filter.</summary>
    [JsonIgnore]
    public IEnumerable<string> FileTypes =>
        Match.Select(m => m[(m.LastIndexOfAny(new[] { '/', '\\' }) + 1)..])   // a path only keeps its last part
             .Select(n => n.Contains('.') ? "*" + n[n.LastIndexOf('.')..] : n) // "config.json" becomes "*.json"
             .Distinct(StringComparer.OrdinalIgnoreCase);
}

/// <summary>One accepted version of an input: the name Cook shows for it and the hashes a file
/// must have to be this version.</summary>
public sealed class InputVariant
{
    public string Label { get; set; } = "";
    public string? Sha1 { get; set; }
    public string? Md5 { get; set; }
    public string? Sha256 { get; set; }
    /// <summary>Setting values to use when this version is built.</summary>
    public Dictionary<string, string>? Set { get; set; }

    /// <summary>
    /// Gives the names of the hashes this variant lists, always in the order sha1, md5, sha256;
    /// Matches and RecipeLoader use it to demand at least one.
    /// </summary>
    public IEnumerable<string> Algorithms()
    {
        if (Sha1 != null) yield return "sha1";
        if (Md5 != null) yield return "md5";
        if (Sha256 != null) yield return "sha256";
    }

    /// <summary>True when every hash the variant lists matches one computed from the file, and
    /// the variant lists at least one.</summary>
    public bool Matches(IReadOnlyDictionary<string, string> h) =>
        Algorithms().Any() && Eq(h, "sha1", Sha1) && Eq(h, "md5", Md5) && Eq(h, "sha256", Sha256);

    /// <summary>
    /// A hash the variant doesn't list passes. A listed one must be in the computed dictionary and,
    /// after trimming the expected value, equal it ignoring case. For example, Sha1 "AB12 " matches
    /// h["sha1"] = "ab12", while Md5 left null is not checked.
    /// </summary>
    private static bool Eq(IReadOnlyDictionary<string, string> h, string algo, string? expected) =>
        expected is null || (h.TryGetValue(algo, out var got) && string.Equals(got, expected.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>A player-chosen build setting.</summary>
public sealed class SettingSpec
{
    /// <summary>
    /// The name written to the .env file and used in "setting KEY" dependencies, "when" maps and a
    /// variant's Set.
    /// </summary>
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>"choice", "bool", or "text".</summary>
    public string Type { get; set; } = "choice";
    /// <summary>
    /// For a bool left empty, RecipeLoader sets this to "false" before it checks the default with
    /// Validate.
    /// </summary>
    public string Default { get; set; } = "";

    /// <summary>Choice options: the stored value, and what the player sees.</summary>
    public List<SettingOption> Options { get; set; } = new();

    /// <summary>Text: the value must match this regular expression, or be rejected.</summary>
    public string? Pattern { get; set; }

    /// <summary>Shown under the recipe's Advanced section instead of right away.</summary>
    public bool Advanced { get; set; }

    /// <summary>Returns an error for a value that isn't allowed, or null when it's fine.</summary>
    public string? Validate(string? value)
    {
        // A null value is checked as empty, so a choice setting accepts it only if one option's
        // value is "".
        value ??= "";
        // Values are saved as single KEY=value lines in the .env file, so line breaks or NUL would
        // split or corrupt them.
        if (value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) return "must be a single line";
        // Each guarded case returns an error only when its guard holds. Otherwise control reaches
        // the bare case for that type, which returns null. For example, Type "bool" with "yes"
        // gives "must be true or false", "true" gives null, and Type "number" gives the
        // unknown-type error.
        switch (Type)
        {
            case "bool" when value != "true" && value != "false":
                return "must be true or false";
            case "choice" when !Options.Any(o => o.Value == value):
                return "must be one of: " + string.Join(", ", Options.Select(o => o.Value));
            // Regex.IsMatch finds a match anywhere in the value, so a pattern restricts the whole
            // value only if it is anchored with ^ and $.
            case "text" when Pattern != null
                             && !System.Text.RegularExpressions.Regex.IsMatch(value, Pattern):
                return "has a value that isn't allowed";
            case "choice":
            case "bool":
            case "text":
                return null;
            default:
                return $"has unknown type '{Type}'";
        }
    }
}

public sealed class SettingOption
{
    public string Value { get; set; } = "";
    public string Label { get; set; } = "";

    /// <summary>
    /// Falls back to the stored value when no label is given, so every option has something to
    /// show.
    /// </summary>
    [JsonIgnore]
    public string Display => string.IsNullOrEmpty(Label) ? Value : Label;
}

/// <summary>
/// Settings every build gets whether or not the recipe asks for them.
/// </summary>
public static class BuiltIn
{
    public const string CleanBuild = "CLEAN_BUILD";
    public const string RepoRef = "REPO_REF";

    /// <summary>
    /// Built lazily, so each enumeration creates fresh SettingSpec objects, and changes made to
    /// them do not persist between calls. CLEAN_BUILD is always given, and REPO_REF only when the
    /// recipe has a repo.
    /// </summary>
    public static IEnumerable<SettingSpec> For(Recipe r)
    {
        yield return new SettingSpec
        {
            Key = CleanBuild, Type = "bool", Default = "false", Advanced = true,
            Label = "Clean build",
            Description = "Throw away cached build files and start from scratch. Slower, but fixes some odd errors."
        };
        // The pattern allows 0 to 100 letters, digits, '.', '_', '/' or '-', so the empty default
        // passes its own validation.
        if (r.HasRepo)
            yield return new SettingSpec
            {
                Key = RepoRef, Type = "text", Default = "", Advanced = true,
                Label = "Source version override",
                Description = "Leave empty to use the tested version. Only change this if you were asked to.",
                Pattern = @"^[A-Za-z0-9._/\-]{0,100}$"
            };
    }

    /// <summary>Names a recipe can't use for its own settings: the built-in ones, common
    /// environment variable names and the prefixes Cook uses itself.</summary>
    public static bool IsReserved(string key) =>
        key is CleanBuild or RepoRef or "LANG" or "TEMP" or "JOBS" or "PATH" or "HOME"
              or "WORK" or "TMP" or "SRC" or "OUT" or "RECIPE"
        || key.StartsWith("RECIPE_") || key.StartsWith("INPUT_") || key.StartsWith("RECOMP_");
}
