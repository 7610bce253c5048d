// Test stand-in for src/LauncherMode.cs, which needs the WPF dialogs: lets Cli.cs link here. No test takes --launcher.
namespace RecompCook;

public static class LauncherMode
{
    public static Task<int> RunAsync(string recipeArg, string? input, string? output, Dictionary<string, string> sets) =>
        throw new PlatformNotSupportedException("--launcher needs the WPF dialogs.");
}
