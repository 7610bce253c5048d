namespace RecompCook;

/// <summary>Everything needed to run one recipe build. Built by the window, or by the CLI in headless mode.</summary>
public sealed record RunRequest(
    Recipe Recipe,
    string InputPath,
    string OutputDir,
    IReadOnlyDictionary<string, string> Settings,
    IReadOnlyList<MatchedInput> Inputs,
    string RunnerDir);
