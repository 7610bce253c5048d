/*
 * Runs the extracted direct.sh under bash against a small build.sh. Its output goes through
 * BuildRunner's private Handle, the same path a real build's output takes. The tests check the
 * step banners, the published items, and that a failing command stops the run.
 */
using System.Diagnostics;
using System.Reflection;

namespace RecompCook.Tests;

public class RunnerScriptTests
{
    /// <summary>direct.sh as RunnerFiles extracts it, its output read by BuildRunner as a build's is.</summary>
    static async Task<(int Code, BuildRunner Runner, string Out)> Run(string buildSh)
    {
        var paths = TestRecipe.Paths();
        RunnerFiles.Extract(paths);
        string recipe = TestRecipe.Folder(buildSh: buildSh), work = TestRecipe.Temp(), output = TestRecipe.Temp();
        var runner = new BuildRunner();
        // Handle is private, so it is bound to this runner by reflection and passed to
        // ProcessRunner as the callback for the script's output.
        var handle = typeof(BuildRunner).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Instance)!
            .CreateDelegate<Action<string>>(runner);
        // --noprofile and --norc keep the user's shell startup files out of the run. The variables
        // below give the script its work, output and recipe folders and the helper library.
        var psi = new ProcessStartInfo("bash") { ArgumentList = { "--noprofile", "--norc", Path.Combine(paths.Runner, "direct.sh") } };
        psi.Environment["WORK"] = work;
        psi.Environment["OUT"] = output;
        psi.Environment["RECIPE"] = recipe;
        psi.Environment["RECOMP_LIB"] = Path.Combine(paths.Runner, "lib.sh");
        int code = await ProcessRunner.RunAsync(psi, handle, default);
        return (code, runner, output);
    }

    [Fact]
    public async Task A_build_reports_its_steps_and_what_it_published()
    {
        // Each recomp_step prints a banner, and recomp_publish adds game.txt to Published.
        var (code, runner, output) = await Run("recomp_step 1 2 Compile\necho built > \"$OUT/game.txt\"\nrecomp_step 2 2 Pack\nrecomp_publish game.txt\n");
        Assert.Equal(0, code);
        Assert.Contains("=== Step 2/2: Pack", runner.Log);
        Assert.Equal(["game.txt"], runner.Published);
        Assert.True(File.Exists(Path.Combine(output, "game.txt")));
        Assert.Null(runner.LastError);
    }

    [Fact]
    public async Task A_failing_command_in_build_sh_fails_the_run()
    {
        // The run stops at false, so the echo after it never runs, and exit code 1 comes back as
        // LastError.
        var (code, runner, _) = await Run("recomp_step 1 1 Compile\nfalse\necho not reached\n");
        Assert.Equal(1, code);
        Assert.Equal("build.sh failed (exit code 1)", runner.LastError);
        Assert.DoesNotContain("not reached", runner.Log);
    }
}
