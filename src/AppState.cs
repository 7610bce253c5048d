/*
 * Holds the state Cook keeps between runs: the last recipe, the linked folders, and per-recipe
 * state keyed by recipe id and created on first use through For.
 */
namespace RecompCook;

/// <summary>What Cook remembers between runs: the last recipe, linked folders and each recipe's state.</summary>
public sealed class AppState
{
    public string? LastRecipe { get; set; }
    public List<string> LinkedFolders { get; set; } = new();
    /// <summary>
    /// Keyed by Recipe.Id, so recipes that share an id also share their state.
    /// </summary>
    public Dictionary<string, RecipeState> Recipes { get; set; } = new();

    /// <summary>The state kept for a recipe, created on first use.</summary>
    public RecipeState For(string id)
    {
        // The new state is stored before it is returned, so later calls with the same id get this
        // same object and changes made through it persist.
        if (!Recipes.TryGetValue(id, out var state))
            Recipes[id] = state = new RecipeState();
        return state;
    }
}

public sealed class RecipeState
{
    public string? Input { get; set; }
    public string? Output { get; set; }
    public string? DirectAllowed { get; set; }
    public Dictionary<string, string> Files { get; set; } = new();
    public Dictionary<string, string> Skipped { get; set; } = new();
    /// <summary>
    /// Two separate maps of BuildRecord, each keyed by a string.
    /// </summary>
    public Dictionary<string, BuildRecord> Builds { get; set; } = new();
    public Dictionary<string, BuildRecord> BuildFiles { get; set; } = new();
    public Dictionary<string, double> Times { get; set; } = new();
}

public sealed class BuildRecord
{
    public string Fingerprint { get; set; } = "";
    public DateTime Built { get; set; }
    public List<string> Items { get; set; } = new();
    public Dictionary<string, string> Steps { get; set; } = new();
    public Dictionary<string, string>? Parts { get; set; }
}
