/*
 * Runs Cli.RunAsync in process and checks --check on the demo recipe, once with a game file that
 * matches its variant and once with one that doesn't.
 */
namespace RecompCook.Tests;

public class CliTests
{
    /// <summary>Cli.RunAsync with these arguments after --run; returns its exit code and what it printed.</summary>
    static async Task<(int Code, string Out)> Run(params string[] args)
    {
        // The data folder is reset before each run. Console output goes to a buffer and is
        // restored in finally, so a failing run doesn't leave later output captured.
        TestRecipe.Paths();
        var stdout = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try { return (await Cli.RunAsync(["--run", .. args]), printed.ToString()); }
        finally { Console.SetOut(stdout); }
    }

    [Fact]
    public async Task Check_without_an_output_folder_passes_on_the_right_game_file_and_exits_4_on_another()
    {
        string recipe = TestRecipe.Folder(inputs: TestRecipe.Rom);
        var (code, printed) = await Run(recipe, "--input", TestRecipe.GameFile("game"), "--check");
        Assert.Equal(0, code);
        Assert.Contains("GFX=high", printed);
        Assert.EndsWith("Check passed." + Environment.NewLine, printed);

        (code, printed) = await Run(recipe, "--input", TestRecipe.GameFile("other game"), "--check");
        Assert.Equal(4, code);
        Assert.Contains("[!!] Game file: game.z64 isn't the right version", printed);
    }
}
