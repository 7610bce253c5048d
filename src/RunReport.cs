/*
 * Captures the facts of one build run in RunReport and turns them into a small folder of
 * plain-text files: build.log holds the log lines, and run-info.txt summarises the app, recipe,
 * source, inputs and settings. Write places that folder beside the build output when it can and
 * returns its path. ZipToDesktop can then pack the folder into a single zip on the desktop for
 * sharing.
 */
using System.IO;
using System.Text;
using System.IO.Compression;

namespace RecompCook;

/// <summary>What happened when we tried to build something. If it didn't work, this is what a helper reads.</summary>
public sealed class RunReport {
    public required Recipe Recipe { get; init; }
    public string InputPath { get; init; } = "";
    public string OutputDir { get; init; } = "";
    public IReadOnlyDictionary<string, string> Settings { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<MatchedInput> Inputs { get; init; } = [];
    public IReadOnlyList<string> Log { get; init; } = [];
    public int ExitCode { get; init; }
    public bool Cancelled { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// When null, the report prints (not reached) on its Built from line.
    /// </summary>
    public string? SourceCommit { get; init; }
    public DateTime Started { get; init; }
    public DateTime Finished { get; init; }
}

public static class ReportWriter {
    public const string FolderName = "_recomp-report";

    /// <summary>Write the report next to the output files. Returns the report folder.</summary>
    public static string Write(RunReport r, AppPaths paths, string? folder = null) {
        string dir;
        try {
            // An explicit folder overrides the default spot beside the output. If creating either
            // one fails, the report goes to a last-report folder under the app data instead,
            // replacing the build.log and run-info.txt already there.
            dir = folder ?? Path.Combine(r.OutputDir, FolderName);
            Directory.CreateDirectory(dir);
        } catch {
            dir = Path.Combine(paths.Data, "last-report");
            Directory.CreateDirectory(dir);
        }

        File.WriteAllLines(Path.Combine(dir, "build.log"), r.Log);

        var info = new StringBuilder();
        info.AppendLine("Recomp Cook run report");
        info.AppendLine($"App version:  {AppInfo.Version}");
        info.AppendLine($"Windows:      {Environment.OSVersion.VersionString}");
        info.AppendLine($"Built with:   the portable build tools");
        info.AppendLine($"Started:      {r.Started:yyyy-MM-dd HH:mm:ss}");
        // Elapsed time as hours, minutes and seconds; for example, 3 minutes 5 seconds shows as
        // 00:03:05.
        info.AppendLine($"Duration:     {r.Finished - r.Started:hh\\:mm\\:ss}");
        // Cancelled is checked first, so a cancelled run with exit code 1 reads Cancelled, and
        // only exit code 0 counts as Success.
        info.AppendLine($"Result:       {(r.Cancelled ? "Cancelled" : r.ExitCode == 0 ? "Success" : $"Failed (exit code {r.ExitCode})")}");
        if (r.Error is not null) info.AppendLine($"Error:        {r.Error}");
        info.AppendLine();
        info.AppendLine($"Recipe:       {r.Recipe.Name} ({r.Recipe.Id}) v{r.Recipe.Version}{(r.Recipe.IsLinked ? " [dev folder]" : "")}");
        if (r.Recipe.HasRepo) {
            info.AppendLine($"Source repo:  {r.Recipe.Source.Repo}");
            info.AppendLine($"Pinned:       {r.Recipe.Source.Commit}");
            info.AppendLine($"Built from:   {r.SourceCommit ?? "(not reached)"}");
        }
        info.AppendLine($"Input:        {r.InputPath}");
        info.AppendLine($"Output:       {r.OutputDir}");
        info.AppendLine();
        info.AppendLine("Inputs:");
        foreach (var m in r.Inputs) {
            // One line per input: a missing RelPath prints (none), and a variant adds its label in
            // brackets. Each hash follows on its own indented line.
            info.AppendLine($"  {m.Spec.Id}: {m.RelPath ?? "(none)"}{(m.Variant is not null ? $"  [{m.Variant.Label}]" : "")}");
            foreach (var h in m.Hashes) info.AppendLine($"      {h.Key}: {h.Value}");
        }
        info.AppendLine();
        info.AppendLine("Settings:");
        foreach (var kv in r.Settings) info.AppendLine($"  {kv.Key}={kv.Value}");
        File.WriteAllText(Path.Combine(dir, "run-info.txt"), info.ToString());

        return dir;
    }

    public static string ZipToDesktop(string reportDir, string recipeId) {
        string zip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"recomp-report-{recipeId}-{DateTime.Now:yyyyMMdd-HHmm}.zip");
        // The name changes only once a minute, and CreateFromDirectory refuses an existing target,
        // so an earlier zip for the same recipe from the same minute is deleted first.
        if (File.Exists(zip)) File.Delete(zip);
        ZipFile.CreateFromDirectory(reportDir, zip);
        return zip;
    }
}
