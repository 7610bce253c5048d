/*
 * Load reads recipe.json from a folder with the shared JSON options, records the folder's absolute
 * path, and runs Validate. If any problem is found, it throws one InvalidDataException that lists
 * them all. Validate collects every problem instead of stopping at the first. It also fills in
 * some values as it goes: empty bool defaults become "false", and blank setting and input labels
 * take the key or id. Those changes remain on the returned recipe.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RecompCook;

/// <summary>Reads a recipe found on disk, checks that recipe.json is complete and consistent.</summary>
public static class RecipeLoader
{
    public static Recipe Load(string dir)
    {
        var json = Path.Combine(dir, "recipe.json");
        if (!File.Exists(json))
            throw new InvalidDataException("No recipe.json found in " + dir);

        Recipe? r;
        // JSON errors are turned into InvalidDataException, so callers handle one exception type;
        // file read errors are not caught here.
        try { r = JsonSerializer.Deserialize<Recipe>(File.ReadAllText(json), AppInfo.Json); }
        catch (JsonException e) { throw new InvalidDataException("recipe.json is not valid JSON: " + e.Message); }
        // The JSON text "null" deserializes to null.
        if (r is null) throw new InvalidDataException("recipe.json is empty.");

        // This must come before Validate, which looks for build.sh and dependency files inside the
        // folder.
        r.Dir = Path.GetFullPath(dir);
        var problems = Validate(r);
        if (problems.Count > 0)
            throw new InvalidDataException(
                "Recipe '" + r.Id + "' has problems:\n- " + string.Join("\n- ", problems));
        return r;
    }

    public static List<string> Validate(Recipe r)
    {
        var problems = new List<string>();
        if (r.SchemaVersion != 1)
            problems.Add($"schemaVersion {r.SchemaVersion} isn't supported by this app version (expected 1).");

        if (!IdRx.IsMatch(r.Id))
            problems.Add("id must be lowercase letters, digits, '.', '_' or '-'.");
        if (string.IsNullOrWhiteSpace(r.Name))
            problems.Add("name is missing.");
        if (!VersionRx.IsMatch(r.Version))
            problems.Add("version must be letters, digits, '.', '_' or '-'.");
        // This fails when Direct is empty or names any tool that Toolbox.Knows rejects.
        if (!r.CanBuildDirect)
            problems.Add("\"direct\" doesn't list the build tools from Recomp Cook's list (recipes made for Docker need a new version).");
        if (!File.Exists(Path.Combine(r.Dir, "build.sh")))
            problems.Add("build.sh is missing.");
        if (r.HasRepo && string.IsNullOrWhiteSpace(r.Source.Commit))
            problems.Add("source.commit must be set when source.repo is.");

        var steps = new HashSet<string>();
        foreach (var s in r.Steps)
        {
            // '-' is turned into '_' only for this check, so step ids may use hyphens but share
            // the input id pattern of 1 to 40 characters.
            if (!InputIdRx.IsMatch(s.Id.Replace('-', '_')))
                problems.Add($"step id '{s.Id}' must be lowercase letters, digits, '-' or '_'.");
            // HashSet.Add returns false for an id already seen; ids compare case-sensitively.
            if (!steps.Add(s.Id)) problems.Add($"step '{s.Id}' is defined twice.");
            if (string.IsNullOrWhiteSpace(s.Label))
                problems.Add($"step '{s.Id}' needs a label.");
            if (s.DependsOn.Count == 0)
                problems.Add($"step '{s.Id}' needs \"dependsOn\": what makes it run again.");
            foreach (var dep in s.DependsOn)
            {
                // "setting " is 8 characters and "input " is 6. Settings are looked up in
                // AllSettings, so "setting CLEAN_BUILD" passes. An entry starting "recipe.json "
                // is accepted without a check, and any other entry must be a file under Dir.
                if (dep.StartsWith("setting ") && !r.AllSettings().Any(x => x.Key == dep[8..]))
                    problems.Add($"step '{s.Id}' depends on unknown setting '{dep[8..]}'.");
                else if (dep.StartsWith("input ") && !r.Inputs.Any(x => x.Id == dep[6..]))
                    problems.Add($"step '{s.Id}' depends on unknown input '{dep[6..]}'.");
                else if (!dep.StartsWith("setting ") && !dep.StartsWith("input ")
                         && !dep.StartsWith("recipe.json ")
                         && !File.Exists(Path.Combine(r.Dir, dep)))
                    problems.Add($"step '{s.Id}' depends on '{dep}', which isn't a file in the recipe.");
            }
            // Step "when" keys are checked only against the recipe's own settings, so naming a
            // built-in setting such as CLEAN_BUILD here is reported.
            foreach (var key in (s.When ?? new()).Keys)
            {
                if (!r.Settings.Any(x => x.Key == key))
                    problems.Add($"step '{s.Id}': \"when\" names unknown setting '{key}'.");
            }
        }

        if (r.Updates is not null && !Updater.IsRepo(r.Updates))
            problems.Add("updates must be a GitHub repository as owner/name.");

        var keys = new HashSet<string>();
        foreach (var s in r.Settings)
        {
            // The reserved check runs only for keys that are well-formed, while the duplicate
            // check below runs for every key.
            if (!KeyRx.IsMatch(s.Key))
                problems.Add($"setting key '{s.Key}' must be UPPER_CASE.");
            else if (BuiltIn.IsReserved(s.Key))
                problems.Add($"setting key '{s.Key}' is reserved.");
            if (!keys.Add(s.Key))
                problems.Add($"setting '{s.Key}' is defined twice.");
            if (s.Type is not ("choice" or "bool" or "text"))
                problems.Add($"setting '{s.Key}': type must be choice, bool or text.");
            if (s.Type == "choice" && s.Options.Count == 0)
                problems.Add($"setting '{s.Key}' has no options.");
            // The bool default is filled in before the default is validated, so a bool setting
            // with no default passes as "false".
            if (s.Type == "bool" && s.Default == "") s.Default = "false";
            if (string.IsNullOrWhiteSpace(s.Label)) s.Label = s.Key;
            // The default must pass the setting's own validation.
            if (s.Validate(s.Default) is { } err)
                problems.Add($"setting '{s.Key}': default '{s.Default}' {err}.");
        }

        var inputIds = new HashSet<string>();
        foreach (var i in r.Inputs)
        {
            if (!InputIdRx.IsMatch(i.Id))
                problems.Add($"input id '{i.Id}' must be lowercase letters, digits or '_'.");
            if (!inputIds.Add(i.Id))
                problems.Add($"input '{i.Id}' is defined twice.");
            if (i.Match.Count == 0)
                problems.Add($"input '{i.Id}' needs at least one 'match' pattern.");
            if (i.Pick is not ("folder" or "file"))
                problems.Add($"input '{i.Id}': pick must be folder or file.");
            // Inputs[0] exists because the loop is running. The comparison is by reference, so
            // each rule applies only to the inputs after the first.
            if (i.Pick == "file" && i != r.Inputs[0] && r.Inputs[0].Pick != "file")
                problems.Add($"input '{i.Id}': pick \"file\" works for further inputs only when the first input is picked as a file too.");
            if (r.Inputs[0].Pick == "file" && i != r.Inputs[0] && i.Required && i.Pick != "file")
                problems.Add($"input '{i.Id}': with a picked game file, further inputs must be optional (looked for next to it) or picked as files too.");
            foreach (var key in (i.When ?? new()).Keys)
                if (!r.Settings.Any(s => s.Key == key))
                    problems.Add($"input '{i.Id}': \"when\" names unknown setting '{key}'.");
            if (string.IsNullOrWhiteSpace(i.Label)) i.Label = i.Id;
            // Exactly one of variants or anyFile must be given, so an input can't accept every
            // file by accident.
            if (i.Variants.Count == 0 && !i.AnyFile)
                problems.Add($"input '{i.Id}' would accept any file: list the exact versions it takes under \"variants\", each with a hash, or set \"anyFile\": true if any file is fine.");
            if (i.Variants.Count > 0 && i.AnyFile)
                problems.Add($"input '{i.Id}' has both \"variants\" and \"anyFile\": keep one.");
            foreach (var v in i.Variants)
            {
                if (!v.Algorithms().Any())
                    problems.Add($"input '{i.Id}' variant '{v.Label}' has no sha1/md5/sha256.");
                // Each hash is trimmed before the hex check, as Matches trims the expected value
                // too. Length is not checked.
                foreach (var h in new[] { v.Sha1, v.Md5, v.Sha256 })
                    if (h is not null && !HexRx.IsMatch(h.Trim()))
                        problems.Add($"input '{i.Id}' variant '{v.Label}' has a hash that isn't hex.");
                // Values a variant sets must name the recipe's own settings and pass that
                // setting's Validate.
                foreach (var kv in v.Set ?? new())
                {
                    var spec = r.Settings.FirstOrDefault(s => s.Key == kv.Key);
                    if (spec is null) problems.Add($"input '{i.Id}' variant '{v.Label}' sets unknown setting '{kv.Key}'.");
                    else if (spec.Validate(kv.Value) is { } err) problems.Add($"input '{i.Id}' variant '{v.Label}': {kv.Key} {err}.");
                }
            }
        }
        return problems;
    }

    /// <summary>
    /// Ids are 1 to 63 characters and start with a lowercase letter or a digit.
    /// </summary>
    private static readonly Regex IdRx = new("^[a-z0-9][a-z0-9_.-]{0,62}$");
    private static readonly Regex VersionRx = new("^[A-Za-z0-9][A-Za-z0-9_.-]{0,62}$");
    private static readonly Regex InputIdRx = new("^[a-z0-9_]{1,40}$");
    /// <summary>
    /// Keys start with an uppercase letter and are at most 63 characters.
    /// </summary>
    private static readonly Regex KeyRx = new("^[A-Z][A-Z0-9_]{0,62}$");
    private static readonly Regex HexRx = new("^[0-9a-fA-F]+$");
}
