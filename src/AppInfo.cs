/*
 * Holds the app's version text and the shared JSON options that RecipeLoader uses to read
 * recipe.json.
 */
namespace RecompCook;

public static class AppInfo
{
    /// <summary>
    /// ToString(3) gives major.minor.build, such as "1.4.0"; "0.0.0" is used when the assembly
    /// carries no version.
    /// </summary>
    public static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Case-insensitive names, skipped comments and trailing commas let hand-written JSON load, and
    /// camelCase maps keys such as "dependsOn" to these properties.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        WriteIndented = true,
    };
}
