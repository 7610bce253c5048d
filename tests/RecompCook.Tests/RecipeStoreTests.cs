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
        File.Delete(Path.Combine(broken, "build.sh"));
        var e = Assert.Throws<InvalidDataException>(() => store.Import(broken));
        Assert.Contains("build.sh is missing.", e.Message);
        Assert.Equal("1.0.0", store.Find("demo")!.Version);
    }
}
