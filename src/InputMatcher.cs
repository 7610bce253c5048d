/*
 * Matches a recipe's game inputs against files under a chosen folder or a single chosen file, and
 * recognizes each by its hashes. MatchAsync builds a list of candidate files with full and
 * slash-separated relative paths. For each input in recipe order, it filters the candidates with
 * Glob patterns, ranks them, and hashes them through HashAsync until a variant matches. HashAsync
 * shares a session-wide cache keyed by path, size and write time, and UseHashFile can fill that
 * cache from disk. When a hash file is set, SaveHashes writes the cache back after each big file
 * is hashed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RecompCook;

/// <summary>Finds a recipe's game files under the chosen path.</summary>
public static class InputMatcher
{
    // Hashes of big files are slow to work out and stay valid until the file changes, so worked out ones are kept — in memory for this session and,
    // via UseHashFile, on disk across sessions. Each entry is stamped with the file's name, size and last-write time, so a changed file gets re-hashed.
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> HashCache = new();
    /// <summary>
    /// Stays null until UseHashFile is called, and SaveHashes does nothing while it is null.
    /// </summary>
    private static string? hashFile;

    /// <summary>
    /// Call this before matching so that saved hashes are used. The path is kept even when reading
    /// fails, so a later save will overwrite an unreadable file.
    /// </summary>
    public static void UseHashFile(string file)
    {
        hashFile = file;
        try
        {
            var saved = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file));
            // TryAdd leaves any entry already hashed this session in place, so the saved copy of
            // the same key never replaces it.
            if (saved != null)
                foreach (var kv in saved)
                    HashCache.TryAdd(kv.Key, kv.Value);
        }
        catch { /* a corrupt or unreadable cache just doesn't help this time */ }
    }

    private static void SaveHashes()
    {
        if (hashFile == null) return;
        try
        {
            // Keeps only entries whose file still has the recorded size and write time, and writes
            // at most 100 of them. The entries written for small files are included here as well
            // as those for big files.
            var stamp = HashCache.Where(kv => StillThere(kv.Key)).Take(100).ToDictionary(kv => kv.Key, kv => kv.Value);
            File.WriteAllText(hashFile, JsonSerializer.Serialize(stamp));
        }
        catch { }
    }

    /// <summary>
    /// Parses the "fullpath|length|ticks" key built in HashAsync. A key that does not split into
    /// exactly three parts counts as gone.
    /// </summary>
    private static bool StillThere(string key)
    {
        var parts = key.Split('|');
        if (parts.Length != 3) return false;
        var fileInfo = new FileInfo(parts[0]);
        return fileInfo.Exists && fileInfo.Length.ToString() == parts[1] && fileInfo.LastWriteTimeUtc.Ticks.ToString() == parts[2];
    }

    /// <summary>Why <paramref name="path"/> isn't right for this recipe, or null if it is.</summary>
    public static string? PathProblem(Recipe recipe, string path)
    {
        // Recipes that pick a file need an existing file, and all other recipes need an existing
        // folder. The wrong kind of path gets its own message.
        if (recipe.PicksFile)
        {
            if (File.Exists(path)) return null;
            // Only the first input's file types are listed, because that input is the file being
            // picked.
            if (Directory.Exists(path)) return "Choose the game file itself (" + string.Join(", ", recipe.Inputs[0].FileTypes) + "), not the folder it is in.";
            return "That game file doesn't exist.";
        }
        if (Directory.Exists(path)) return null;
        if (File.Exists(path)) return "Choose the folder your game files are in, not a single file.";
        return "That game files folder doesn't exist.";
    }

    /// <summary>Looks for each input under <paramref name="path"/> (a folder, or a single file for recipes that pick one).</summary>
    /// <param name="settings">Chosen settings, for variant-specific related inputs (e.g. which game's SKUM data).</param>
    /// <param name="picked">Files the user picked for "pick" inputs, keyed by input id.</param>
    public static async Task<List<MatchedInput>> MatchAsync(Recipe recipe, string path,
        IReadOnlyDictionary<string, string>? picked = null, IReadOnlyDictionary<string, string>? settings = null,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        progress?.Report("Looking at your game files…");

        // The exact file the user chose for an input, if any: the picked file itself for the first input, or a file picked for a "file" input.
        string? ChosenFile(InputSpec spec)
        {
            // Chosen files exist only in pick-file mode. In folder mode every input is found
            // purely by pattern.
            if (!recipe.PicksFile) return null;
            if (spec == recipe.Inputs[0]) return Path.GetFullPath(path);
            // Any other input counts as chosen only if it is a "file" pick and has a non-blank
            // entry in picked.
            if (spec.Pick != "file" || picked == null || !picked.TryGetValue(spec.Id, out var chosen) || string.IsNullOrWhiteSpace(chosen)) return null;
            return Path.GetFullPath(chosen.Trim());
        }

        // Everything to look at: the whole folder, or — for a recipe that picked one file — that file plus its neighbours, and the files for any
        // related inputs the user picked (e.g. the Canyon's SKUM data, which can live somewhere else). Relative paths use "/".
        var files = new List<(string Full, string Rel)>();
        // This recursive, error-tolerant enumeration is used only in folder mode. The pick-file
        // branch lists just the top level of the file's own folder.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        var pickedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (recipe.PicksFile)
        {
            // The picked file's relative path is its bare name, while extra picked files get
            // "id/name". pickedFiles.Add also drops a file picked twice.
            files.Add((Path.GetFullPath(path), Path.GetFileName(path)));
            pickedFiles.Add(Path.GetFullPath(path));
            foreach (var spec in recipe.ExtraFiles)
            {
                var chosen = ChosenFile(spec);
                if (chosen != null && File.Exists(chosen) && pickedFiles.Add(chosen))
                    files.Add((chosen, $"{spec.Id}/{Path.GetFileName(chosen)}"));
            }
            // Sibling files are offered only when there is more than one input, and already-picked
            // files are left out of them.
            if (recipe.Inputs.Count > 1) // also offer the rest of the game folder, in case one of them turns out to be it
            {
                var fileDir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (fileDir != null)
                    foreach (var f in Directory.EnumerateFiles(fileDir))
                        if (!pickedFiles.Contains(Path.GetFullPath(f))) files.Add((Path.GetFullPath(f), Path.GetFileName(f)));
            }
        }
        else
        {
            foreach (var f in Directory.EnumerateFiles(path, "*", opts))
            {
                ct.ThrowIfCancellationRequested();
                files.Add((f, Path.GetRelativePath(path, f).Replace('\\', '/')));
                // The list stops at 50,000 files. Cancellation is checked once per file found.
                if (files.Count >= 50_000) break; // safety valve for silly choices
            }
        }

        var results = new List<MatchedInput>();
        // Inputs are handled in recipe order, so an earlier input that claims a file hides it from
        // all later ones.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // one game file can only be one of the recipe's inputs

        foreach (var spec in recipe.Inputs)
        {
            // An input that does not apply to the chosen settings is reported as Ok and Skipped,
            // without looking at any files.
            if (!spec.AppliesTo(settings))
            {
                results.Add(new MatchedInput { Spec = spec, Ok = true, Skipped = true, Message = $"{spec.Label}: not used with these settings." });
                continue;
            }
            var mine = ChosenFile(spec); // the exact file the user chose for this input, if they chose one
            if (mine != null && !File.Exists(mine))
            {
                results.Add(new MatchedInput { Spec = spec, Ok = false, Message = $"{spec.Label}: the file you chose doesn't exist ({mine})." });
                continue;
            }

            // A pattern containing "/" is tested against the relative path, and any other pattern
            // against the bare file name.
            var patterns = spec.Match.Select(m => (Pattern: m.Replace('\\', '/'), Regex: Glob.ToRegex(m))).ToList();
            var matches = files.Where(f =>
                    (!recipe.PicksFile || (mine != null ? string.Equals(f.Full, mine, StringComparison.OrdinalIgnoreCase) : !pickedFiles.Contains(f.Full)))
                    && !used.Contains(f.Full))
                .Where(f => patterns.FindIndex(p => p.Regex.IsMatch(p.Pattern.Contains('/') ? f.Rel : Path.GetFileName(f.Full))) >= 0)
                .OrderBy(f => patterns.FindIndex(p => p.Regex.IsMatch(p.Pattern.Contains('/') ? f.Rel : Path.GetFileName(f.Full))))
                .ThenBy(f => f.Rel.Count(c => c == '/')).ThenBy(f => f.Rel, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A chosen file's relative path may carry an "id/" prefix, so only its file name is
            // shown.
            string Name(string rel) => mine != null ? Path.GetFileName(rel) : rel;

            // No candidate is a failure only for required inputs. A non-first "file" input gets a
            // request to choose it, and other inputs get the patterns that were tried.
            if (matches.Count == 0)
            {
                results.Add(new MatchedInput
                {
                    Spec = spec, Ok = !spec.Required,
                    Message = !spec.Required
                        ? $"{spec.Label}: not provided (optional)."
                        : (spec.Pick == "file" && spec != recipe.Inputs[0]
                            ? $"Choose your {spec.Label} ({string.Join(", ", spec.FileTypes)})."
                            : $"{spec.Label}: no matching file found (looking for {string.Join(", ", spec.Match)}).")
                });
                continue;
            }

            // The first match is still hashed so that the result carries its SHA-1.
            if (spec.Variants.Count == 0)
            {
                // No versions to tell apart, so the first match is taken as it is.
                var f = matches[0];
                var hashes = await HashAsync(f.Full, new[] { "sha1" }, progress, ct);
                used.Add(f.Full);
                results.Add(new MatchedInput { Spec = spec, FullPath = f.Full, RelPath = f.Rel, Ok = true, Hashes = hashes,
                    Message = $"{spec.Label}: {Name(f.Rel)}{(matches.Count > 1 ? $" (first of {matches.Count} matching files)" : "")}" });
                continue;
            }

            // All variants' algorithms are worked out in a single read of each file. SHA-1 is
            // always added because the "seen" messages below show it.
            var neededAlgos = spec.Variants.SelectMany(v => v.Algorithms()).Append("sha1").Distinct().ToArray();
            MatchedInput? good = null;
            var seen = new List<string>();
            foreach (var f in matches)
            {
                var hashes = await HashAsync(f.Full, neededAlgos, progress, ct);
                // Candidates are tried one by one in ranked order, and the first file that any
                // variant recognizes wins. Variant order decides which variant is chosen if
                // several would match.
                var variant = spec.Variants.FirstOrDefault(v => v.Matches(hashes));
                if (variant != null)
                {
                    used.Add(f.Full);
                    good = new MatchedInput { Spec = spec, FullPath = f.Full, RelPath = f.Rel, Variant = variant, Ok = true, Hashes = hashes,
                        Message = $"{spec.Label}: {Name(f.Rel)}, recognized as {variant.Label}" };
                    break;
                }
                // Each rejected file is recorded with its SHA-1, and only the first five of these
                // appear in Detail.
                seen.Add($"{Name(f.Rel)} (SHA-1 {hashes["sha1"]})");
            }
            if (good != null) { results.Add(good); continue; }

            // An optional input with no recognized file is still Ok but has no FullPath. A
            // required one fails and lists the versions that are accepted.
            if (!spec.Required)
                results.Add(new MatchedInput { Spec = spec, Ok = true, Message = $"{spec.Label}: not found (optional). {(matches.Count == 1 ? $"{Path.GetFileName(matches[0].Rel)} isn't" : $"None of {matches.Count} files is")} {string.Join(" or ", spec.Variants.Select(v => v.Label))}.",
                    Detail = $"Checked: {string.Join("; ", seen.Take(5))}" });
            else
                results.Add(new MatchedInput { Spec = spec, Ok = false,
                    Message = $"{spec.Label}: {(matches.Count == 1 ? $"{Path.GetFileName(matches[0].Rel)} isn't" : $"None of the {matches.Count} files that could be it is")} the right version. It has to be: {string.Join(" or ", spec.Variants.Select(v => v.Label))}. Other regions, and changed or damaged copies, don't work.",
                    Detail = $"Checked: {string.Join("; ", seen.Take(5))}" });
        }

        return results;
    }

    static async Task<Dictionary<string, string>> HashAsync(string path, string[] algos, IProgress<string>? progress, CancellationToken ct)
    {
        var fi = new FileInfo(path);
        // The key changes whenever the file's size or last-write time changes, so stale hashes are
        // never reused for an edited file.
        var key = $"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        // A cached entry is reused only if it holds every requested algorithm. Otherwise the file
        // is read again and the entry is replaced with just the algorithms requested this time.
        if (HashCache.TryGetValue(key, out var done) && algos.All(done.ContainsKey)) return done;

        // An unknown algorithm name throws ArgumentException before the file is opened.
        var hashers = algos.ToDictionary(a => a, a => IncrementalHash.CreateHash(a switch
        {
            "sha1" => HashAlgorithmName.SHA1,
            "md5" => HashAlgorithmName.MD5,
            "sha256" => HashAlgorithmName.SHA256,
            _ => throw new ArgumentException("Unknown hash " + a),
        }));
        try
        {
            // A 1 MiB buffer is used both for reads and as the FileStream buffer.
            var buf = new byte[1 << 20];
            long read = 0;
            int last = -1;
            // Progress is shown only for files over 64 MiB.
            var big = fi.Length > 64 * 1024 * 1024;
            if (big) progress?.Report($"Checking {fi.Name}…");
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buf.Length, FileOptions.SequentialScan | FileOptions.Asynchronous);
            int n;
            while ((n = await fs.ReadAsync(buf, ct)) > 0)
            {
                foreach (var h in hashers.Values) h.AppendData(buf, 0, n);
                read += n;
                if (big)
                {
                    // A report goes out only when the whole-number percentage changes. For a 200
                    // MiB file, the first 1 MiB gives 0%, and after 2 MiB it gives 1%.
                    var pct = (int)(read * 100 / fi.Length);
                    if (pct != last) { last = pct; progress?.Report($"Checking {fi.Name}… {pct}%"); }
                }
            }
            var res = hashers.ToDictionary(kv => kv.Key, kv => Convert.ToHexString(kv.Value.GetHashAndReset()).ToLowerInvariant());
            // Hashes are stored as lowercase hex, so variant comparisons see a single form.
            HashCache[key] = res;
            // Writing the hash file after big files only keeps disk writes rare, while each write
            // still stores the whole still-valid cache.
            if (big) SaveHashes();
            return res;
        }
        finally
        {
            // The hashers are disposed on every exit path, including cancellation raised by
            // ReadAsync.
            foreach (var h in hashers.Values) h.Dispose();
        }
    }
}

/// <summary>
/// Turns the recipe match patterns into anchored, case-insensitive regexes used by MatchAsync.
/// </summary>
public static class Glob
{
    /// <summary>Converts a glob pattern (case-insensitive, <c>/</c> as the path separator) to a regex. Supports <c>*</c>, <c>**</c>, <c>?</c>.</summary>
    public static Regex ToRegex(string glob)
    {
        var pattern = glob.Replace('\\', '/');
        var sb = new System.Text.StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            if (c == '*')
            {
                // A doubled star takes both characters, so the loop's own increment moves past the
                // pair.
                if (i + 1 < pattern.Length && pattern[i + 1] == '*')
                {
                    i++;
                    if (i + 1 < pattern.Length && pattern[i + 1] == '/') { i++; sb.Append("(?:.*/)?"); }
                    else sb.Append(".*");
                }
                else sb.Append("[^/]*");
            }
            else if (c == '?') sb.Append("[^/]");
            else sb.Append(Regex.Escape(c.ToString()));
        }
        // The regex is anchored at both ends, so a pattern must match the whole name or path and
        // not just part of it.
        sb.Append('$');
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
