/*
 * Hands the Folders window the measuring and freeing of a recipe's build folders, passing both to
 * DirectBuild, and formats sizes.
 */
namespace RecompCook;

/// <summary>The build folder, the game folders and the copied tools (Folders window).</summary>
public static class Cleanup
{
    public static Task<double> MeasureAsync(Recipe r) => DirectBuild.MeasureAsync(r);

    /// <summary>
    /// 2.5e9 bytes shows "2.5 GB"; below 1e9 the size rounds to whole MB, never under 1.
    /// </summary>
    public static string Text(double bytes)
        => bytes >= 1e9 ? (bytes / 1e9).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " GB"
                        : Math.Max(1, Math.Round(bytes / 1e6)).ToString(System.Globalization.CultureInfo.CurrentCulture) + " MB";

    public static Task<bool> FreeAsync(Recipe r) => DirectBuild.FreeAsync(r);
}
