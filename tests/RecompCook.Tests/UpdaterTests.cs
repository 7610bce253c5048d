/*
 * Publishes release v1.1.0 of cook/demo on the local release server and points Updater at it
 * through RECOMPCOOK_UPDATE_API. The tests check that a 1.0.0 recipe finds that release, downloads
 * it and imports the new recipe, and that a changed asset is refused. The asset is a zip holding
 * demo.recipe, itself a zip of the recipe folder at 1.1.0.
 */
using System.IO.Compression;
using System.Net;

namespace RecompCook.Tests;

public class UpdaterTests
{
    /// <summary>Release v1.1.0 of cook/demo, holding the recipe at that version, on the release server stand-in.</summary>
    static (HttpListener Server, string Asset) Release()
    {
        string releases = TestRecipe.Temp(), tag = Directory.CreateDirectory(Path.Combine(releases, "cook", "demo", "v1.1.0")).FullName;
        string package = TestRecipe.Temp();
        TestRecipe.Package(TestRecipe.Folder("1.1.0"), Path.Combine(package, "demo.recipe"));
        // notes.md becomes the release body, which the check returns as Notes.
        File.WriteAllText(Path.Combine(tag, "notes.md"), "Faster loading.");
        ZipFile.CreateFromDirectory(package, Path.Combine(tag, "demo-1.1.0.zip"));
        var (server, url) = TestRecipe.Serve(releases);
        // The variable stays set for the whole process after the test. This is workable only
        // because TestRecipe turns off parallel tests.
        Environment.SetEnvironmentVariable("RECOMPCOOK_UPDATE_API", url);
        return (server, Path.Combine(tag, "demo-1.1.0.zip"));
    }

    [Fact]
    public async Task A_newer_release_is_found_downloaded_and_its_recipe_imported()
    {
        var store = new RecipeStore(TestRecipe.Paths());
        var (server, _) = Release();
        using (server)
        {
            // The imported recipe is 1.0.0 and its updates entry is cook/demo, so the server's
            // v1.1.0 counts as newer.
            var r = store.Import(TestRecipe.Package(TestRecipe.Folder(), Path.Combine(TestRecipe.Temp(), "demo.recipe")));
            var u = await Updater.CheckAsync(r);
            Assert.Equal("1.1.0", u!.Version);
            Assert.Equal("Faster loading.", u.Notes);
            string dir = await Updater.DownloadAsync(u, new Progress<double>());
            // The download holds only a recipe package, so NewerAppIn finds no app in it.
            Assert.Null(Updater.NewerAppIn(dir));
            Assert.Equal("1.1.0", store.Import(Updater.RecipeIn(dir)!).Version);
        }
    }

    [Fact]
    public async Task A_download_that_does_not_match_the_checksum_is_refused()
    {
        var store = new RecipeStore(TestRecipe.Paths());
        var (server, asset) = Release();
        using (server)
        {
            var u = await Updater.CheckAsync(RecipeLoader.Load(TestRecipe.Folder()));
            byte[] bytes = File.ReadAllBytes(asset);
            // u carries the digest the server reported before this change, so the bytes downloaded
            // next no longer match it.
            bytes[^1] ^= 0xFF;
            File.WriteAllBytes(asset, bytes);
            var e = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(u!, new Progress<double>()));
            Assert.Contains("checksum", e.Message);
        }
    }
}
