/*
 * Checks that importing a recipe folder links it in place, and that a broken folder is refused
 * without replacing the version already linked. It also checks that a .recipe package beside the
 * app is imported.
 */
namespace RecompCook.Tests;

public class RecipeStoreTests
{
    [Fact]
    public void A_recipe_folder_is_linked_and_found_and_one_with_a_mistake_is_refused()
    {
        var store = new RecipeStore(TestRecipe.Paths());
        store.Import(TestRecipe.Folder());
        Assert.True(store.Find("demo")!.IsLinked);

        string broken = TestRecipe.Folder("2.0.0");
        // Without build.sh the 2.0.0 folder fails to load, and the store keeps the 1.0.0 recipe it
        // already had.
        File.Delete(Path.Combine(broken, "build.sh"));
        var e = Assert.Throws<InvalidDataException>(() => store.Import(broken));
        Assert.Contains("build.sh is missing.", e.Message);
        Assert.Equal("1.0.0", store.Find("demo")!.Version);
    }

    [Fact]
    public void A_package_beside_the_app_is_imported_when_its_recipe_sits_in_one_folder()
    {
        var store = new RecipeStore(TestRecipe.Paths());
        string app = TestRecipe.Temp();
        // includeBaseDirectory puts the whole recipe inside one top folder of the package, the
        // layout this test names.
        System.IO.Compression.ZipFile.CreateFromDirectory(TestRecipe.Folder(), Path.Combine(app, "demo.recipe"),
            System.IO.Compression.CompressionLevel.Fastest, includeBaseDirectory: true);
        Assert.Equal(["demo"], store.ImportBesideApp(app));
        Assert.Empty(store.LoadErrors);
    }
}
