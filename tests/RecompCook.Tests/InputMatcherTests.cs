/*
 * Matches game files against the Rom input's single variant. The file holding "game" is recognized
 * and brings the variant's settings, and any other content is refused with a message naming the
 * version it must be.
 */
namespace RecompCook.Tests;

public class InputMatcherTests
{
    [Fact]
    public async Task A_known_game_file_sets_its_variants_settings_and_an_unknown_one_is_refused()
    {
        TestRecipe.Paths();
        var r = RecipeLoader.Load(TestRecipe.Folder(inputs: TestRecipe.Rom));
        var m = (await InputMatcher.MatchAsync(r, TestRecipe.GameFile("game"))).Single();
        Assert.True(m.Ok);
        Assert.Equal("Game file: game.z64, recognized as US 1.0", m.Message);
        Assert.Equal("high", m.Variant!.Set!["GFX"]);

        m = (await InputMatcher.MatchAsync(r, TestRecipe.GameFile("other game"))).Single();
        Assert.False(m.Ok);
        Assert.StartsWith("Game file: game.z64 isn't the right version. It has to be: US 1.0.", m.Message);
    }
}
