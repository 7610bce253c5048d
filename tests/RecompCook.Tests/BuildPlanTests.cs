/*
 * Checks how BuildPlan.Make chooses between a first build, a folder that is already built and
 * single steps to redo. It reads the records that UpToDate.Remember, Forget and ForgetBuildFiles
 * keep in the RecipeStore. Each test starts from a fresh data folder and loads the demo recipe
 * with its default settings. In that recipe, pack depends on the GFX setting and compile lives in
 * the build files.
 */
namespace RecompCook.Tests;

public class BuildPlanTests
{
    [Fact]
    public void A_remembered_build_is_current_until_what_it_depends_on_changes()
    {
        var paths = TestRecipe.Paths();
        var store = new RecipeStore(paths);
        var r = RecipeLoader.Load(TestRecipe.Folder());
        string output = TestRecipe.Temp();
        var settings = SettingsFile.Effective(r, new Dictionary<string, string>(), null);

        var plan = BuildPlan.Make(store, r, settings, [], paths, output);
        Assert.True(plan.First);
        // The work folder is made so the plan finds the build files present; the second test
        // deletes it along with their record.
        Directory.CreateDirectory(DirectBuild.WorkDir(r));
        File.WriteAllText(Path.Combine(output, "game.txt"), "");
        // game.txt is recorded as published, so IsCurrent from now on needs it to exist in the
        // output folder.
        UpToDate.Remember(store, r, output, plan, ["game.txt"], TimeSpan.FromMinutes(3));
        Assert.True(BuildPlan.Make(store, r, settings, [], paths, output).Built);

        // Changing GFX from its default low alters only the "setting GFX" part, so pack is the one
        // step to redo. Its reason gives the setting's label and both values.
        var high = new Dictionary<string, string>(settings) { ["GFX"] = "high" };
        var changed = BuildPlan.Make(store, r, high, [], paths, output);
        Assert.Equal("pack", changed.Redo.Single().Step.Id);
        Assert.Equal(["Graphics: low → high"], changed.Redo.Single().Reasons);

        // A missing published item makes the folder not current even though the fingerprint still
        // matches.
        File.Delete(Path.Combine(output, "game.txt"));
        Assert.False(BuildPlan.Make(store, r, settings, [], paths, output).Built);
    }

    [Fact]
    public void Forgotten_records_make_their_steps_run_again()
    {
        var paths = TestRecipe.Paths();
        var store = new RecipeStore(paths);
        var r = RecipeLoader.Load(TestRecipe.Folder());
        string output = TestRecipe.Temp();
        var settings = SettingsFile.Effective(r, new Dictionary<string, string>(), null);
        Directory.CreateDirectory(DirectBuild.WorkDir(r));
        // Nothing is published, so the record's item check passes with an empty folder.
        UpToDate.Remember(store, r, output, BuildPlan.Make(store, r, settings, [], paths, output), [], TimeSpan.Zero);

        // as after Cleanup.FreeAsync
        Directory.Delete(DirectBuild.WorkDir(r));
        // Losing the build files' record doesn't undo the folder's own record, so the folder still
        // counts as built until something changes.
        UpToDate.ForgetBuildFiles(store, r);
        Assert.True(BuildPlan.Make(store, r, settings, [], paths, output).Built);
        var high = new Dictionary<string, string>(settings) { ["GFX"] = "high" };
        var plan = BuildPlan.Make(store, r, high, [], paths, output);
        Assert.Equal(["the build files were deleted"], plan.Steps.Single(s => s.Step.Id == "compile").Reasons);

        // Without the folder's record, pack is redone because this folder has no build yet.
        UpToDate.Forget(store, r, output);
        plan = BuildPlan.Make(store, r, settings, [], paths, output);
        Assert.Equal(["not built in this folder yet"], plan.Steps.Single(s => s.Step.Id == "pack").Reasons);
    }
}
