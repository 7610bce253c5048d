/*
 * Checks that Toolbox.InstallAsync verifies a downloaded tool against its pinned SHA-256. A
 * mismatch throws and leaves no tool folder, while a match unpacks the tool and makes Has report
 * it. CMake's entry in the private Others array is pointed at a zip on the local release server,
 * and the original entry is put back in finally.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace RecompCook.Tests;

public class ToolboxTests
{
    [Fact]
    public async Task A_download_that_matches_its_checksum_is_unpacked_and_ready_and_one_that_does_not_leaves_nothing()
    {
        TestRecipe.Paths();
        var r = RecipeLoader.Load(TestRecipe.Folder());
        var tools = Toolbox.For(r);
        Directory.CreateDirectory(Toolbox.DirOf(tools[1]));     // Git's self-extractor runs on Windows alone: count it as there
        // The ready file makes InstallAsync treat Git as installed, so only CMake is fetched.
        File.WriteAllText(Path.Combine(Toolbox.DirOf(tools[1]), ".recomp-cook-ready"), "");

        // CMake, pinned to a zip on this machine's release server stand-in
        string site = TestRecipe.Temp(), asset = Path.Combine(Directory.CreateDirectory(Path.Combine(site, "o", "r", "t")).FullName, "cmake.zip");
        string content = TestRecipe.Temp();
        File.WriteAllText(Path.Combine(content, "cmake.exe"), "");
        ZipFile.CreateFromDirectory(content, asset);
        // The entries are records, so each one is replaced in this shared array with a with-copy.
        // The finally restores the original so later tests see the real pin.
        var pinned = (Tool[])typeof(Toolbox).GetField("Others", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        int i = Array.FindIndex(pinned, t => t.Id == "cmake");
        var cmake = pinned[i];
        var (server, url) = TestRecipe.Serve(site);
        using (server)
            try
            {
                // "0" can never equal a 64-digit hex digest, so this install has to fail on the
                // checksum.
                pinned[i] = cmake with { Url = url + "/download/o/r/t/cmake.zip", Sha256 = "0" };
                var e = await Assert.ThrowsAsync<InvalidDataException>(() => Toolbox.InstallAsync(r, (_, _) => { }, _ => { }, default));
                Assert.Contains("checksum", e.Message);
                Assert.False(Directory.Exists(Path.Combine(Toolbox.ToolsDir, "cmake-4.5.1")));

                // With the zip's real digest pinned, the same install unpacks cmake.exe into
                // cmake-4.5.1.
                pinned[i] = pinned[i] with { Sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(asset))) };
                await Toolbox.InstallAsync(r, (_, _) => { }, _ => { }, default);
                Assert.True(Toolbox.Has(pinned[i]));
                Assert.True(File.Exists(Path.Combine(Toolbox.ToolsDir, "cmake-4.5.1", "cmake.exe")));
            }
            finally { pinned[i] = cmake; }
    }
}
