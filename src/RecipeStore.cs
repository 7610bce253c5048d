/*
 * Keeps the list of available recipes, built from two sources: subfolders of the recipes folder,
 * which hold copied-in packages, and outside folders the user linked, whose paths persist in the
 * saved AppState. The constructor loads that state and then scans. Import, Remove and
 * ImportBesideApp change the folders or the linked list, save state and call Reload, so Recipes is
 * rebuilt from disk rather than patched. Packages are zip archives that are unpacked to a temp
 * folder, checked, and copied under the recipes folder. Problems found while scanning go to
 * LoadErrors instead of being thrown.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace RecompCook;

/// <summary>Finds recipe folders under recipes/ and linked recipe folders, and imports new ones.</summary>
public sealed class RecipeStore {
    public List<Recipe> Recipes { get; } = [];
    public AppState State { get; }
    private readonly AppPaths paths;
    public List<string> LoadErrors { get; } = [];

    public RecipeStore(AppPaths paths) {
        this.paths = paths;
        // State has to be loaded before Reload, because Reload reads the linked folder list from
        // it.
        State = LoadState();
        Reload();
    }

    /// <summary>
    /// A missing, unreadable or malformed state file, or one whose JSON is null, yields a fresh
    /// default AppState, so startup never fails here.
    /// </summary>
    private AppState LoadState() {
        try {
            if (File.Exists(paths.StateFile))
                return JsonSerializer.Deserialize<AppState>(File.ReadAllText(paths.StateFile), AppInfo.Json) ?? new();
        } catch { }
        return new();
    }

    /// <summary>
    /// Write failures are swallowed, so the in-memory state can differ from the file until a later
    /// save succeeds.
    /// </summary>
    public void SaveState() {
        try {
            File.WriteAllText(paths.StateFile, JsonSerializer.Serialize(State, AppInfo.Json));
        } catch { }
    }

    /// <summary>Look for recipes again, from both folders.</summary>
    public void Reload() {
        Recipes.Clear();
        LoadErrors.Clear();
        // Keyed by recipe id, so when two folders share an id the one scanned later wins: a linked
        // folder replaces a copied recipe, and among linked folders the later one in the list
        // wins.
        var byId = new Dictionary<string, Recipe>();

        foreach (var dir in Directory.GetDirectories(paths.Recipes))
            TryAdd(dir, false);
        foreach (var folder in State.LinkedFolders.ToList())
            TryAdd(folder, true);

        Recipes.AddRange(byId.Values.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase));

        // Any load failure becomes a LoadErrors entry instead of stopping the scan, so one broken
        // recipe hides only itself.
        void TryAdd(string dir, bool linked) {
            try {
                var r = RecipeLoader.Load(dir);
                r.IsLinked = linked;
                byId[r.Id] = r;
            } catch (Exception ex) {
                LoadErrors.Add($"Skipped recipe in {dir}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Ids are compared exactly and case-sensitively; returns null when no recipe has that id.
    /// </summary>
    public Recipe? Find(string id) => Recipes.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// A shape test with no parsing. A folder counts only if it holds recipe.json. Any other path
    /// counts by name alone, for example Pack.ZIP or a file named recipe.json, without checking
    /// that it exists.
    /// </summary>
    public static bool LooksLikeRecipe(string path) =>
        Directory.Exists(path) ? File.Exists(Path.Combine(path, "recipe.json"))
        : Path.GetExtension(path).ToLowerInvariant() is ".recipe" or ".zip"
            || Path.GetFileName(path).Equals("recipe.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Add a recipe: a .recipe file (its contents are copied in) or a folder (linked, not copied -
    /// so you can work on it and rebuild).
    /// </summary>
    public Recipe Import(string path) {
        // A path to a recipe.json file is treated as the path to its folder.
        path = Path.GetFullPath(path);
        if (File.Exists(path) && Path.GetFileName(path).Equals("recipe.json", StringComparison.OrdinalIgnoreCase))
            path = Path.GetDirectoryName(path)!;

        if (Directory.Exists(path)) {
            var r = RecipeLoader.Load(path);   // check it's really a recipe
            // Loading happens before the state changes, so a folder that isn't a recipe throws
            // without being linked; an already linked path, compared ignoring case, is not added
            // twice.
            if (!State.LinkedFolders.Contains(path, StringComparer.OrdinalIgnoreCase))
                State.LinkedFolders.Add(path);
            SaveState();
            Reload();
            return Find(r.Id)!;
        }

        if (!File.Exists(path))
            throw new FileNotFoundException("File not found: " + path);

        // Each call gets its own GUID-named temp folder, and the finally block removes it whether
        // or not the import succeeds.
        string tmp = Path.Combine(Path.GetTempPath(), "recomp-import-" + Guid.NewGuid().ToString("N"));
        try {
            try { System.IO.Compression.ZipFile.ExtractToDirectory(path, tmp); }
            catch (InvalidDataException) { throw new InvalidDataException("This file isn't a recipe package (it's not a valid zip)."); }

            string src = tmp;
            // recipe.json may sit at the archive root or inside exactly one top-level folder, as
            // when a whole folder was zipped; anything else is rejected.
            if (!File.Exists(Path.Combine(src, "recipe.json"))) {
                var dirs = Directory.GetDirectories(tmp);
                if (dirs.Length == 1 && File.Exists(Path.Combine(dirs[0], "recipe.json"))) src = dirs[0];
                else throw new InvalidDataException("This file doesn't look like a recipe (no recipe.json inside).");
            }

            var r = RecipeLoader.Load(src);
            // The id becomes the folder name, so the resolved target must lie strictly inside the
            // recipes root. An id like ../x resolves outside it, and an empty id resolves to the
            // root itself, which lacks the trailing separator; both are rejected.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.Recipes));
            var dest = Path.GetFullPath(Path.Combine(root, r.Id));
            if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This recipe's id isn't a valid folder name.");
            // An existing copy with the same id is deleted first, so the import replaces it
            // wholesale rather than merging files.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            CopyDir(src, dest);
            // write the build scripts with plain line endings, in case the file was repackaged on
            // Windows and now has CRLF
            foreach (var sh in Directory.GetFiles(dest, "*.sh", SearchOption.AllDirectories))
                File.WriteAllText(sh, File.ReadAllText(sh).Replace("\r\n", "\n"));
            Reload();
            return Find(r.Id) ?? throw new InvalidDataException("The recipe was copied but couldn't be loaded.");
        } finally {
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>Pick up any .recipe files sitting beside the app (and import new/updated ones).</summary>
    public List<string> ImportBesideApp(string appDir) {
        var imported = new List<string>();
        foreach (var f in Directory.GetFiles(appDir, "*.recipe")) {
            try {
                // read just the id/version so we can tell whether anything changed
                Recipe r;
                // Reads recipe.json straight from the archive to learn the id and version without
                // extracting anything; like Import, it may sit inside a single top-level folder.
                using (var zip = System.IO.Compression.ZipFile.OpenRead(f)) {
                    using var s = (zip.GetEntry("recipe.json")
                        ?? zip.Entries.SingleOrDefault(e => e.Name == "recipe.json" && e.FullName.Count(c => c == '/') == 1)
                        ?? throw new InvalidDataException("no recipe.json")).Open();
                    r = JsonSerializer.Deserialize<Recipe>(s, AppInfo.Json)!;
                }
                if (r is null) continue;
                var existing = Find(r.Id);
                // Skipped when a linked folder already uses this id, or when the package version
                // is not newer by Updater.IsNewer, so an unchanged package is not imported again
                // on each start.
                if (existing is not null && (existing.IsLinked || !Updater.IsNewer(r.Version, existing.Version))) continue;
                imported.Add(Import(f).Id);
            } catch (Exception ex) {
                LoadErrors.Add($"Skipped {Path.GetFileName(f)}: {ex.Message}");
            }
        }
        return imported;
    }

    public void Remove(Recipe r) {
        // Every state entry whose full path matches the recipe's directory, ignoring case, is
        // removed.
        if (r.IsLinked) {
            // just stop showing it here; the folder stays where it is
            State.LinkedFolders.RemoveAll(f => string.Equals(Path.GetFullPath(f), r.Dir, StringComparison.OrdinalIgnoreCase));
        } else if (Directory.Exists(r.Dir) && r.Dir.StartsWith(paths.Recipes, StringComparison.OrdinalIgnoreCase)) {
            // Deletion happens only when the directory path starts with the recipes folder.
            Directory.Delete(r.Dir, true);
        }
        SaveState();
        Reload();
    }

    private static void CopyDir(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from))
            CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
