namespace ObleFen.Net.Wire;

/// <summary>
/// One recipe in the craft snapshot's <c>recipes</c> list — mirrors the server's
/// <c>Fenvofen.Shared.CraftRecipe</c>. <see cref="SubstituteTier" />, <see cref="Substitutes" /> and
/// <see cref="Catalog" /> default to empty when not set.
/// </summary>
public sealed record CraftRecipe(
    string Product,
    string Category,
    string Tier,
    bool Learned,
    int CraftLevel,
    int GoldCost,
    string Profession,
    string Bench,
    IReadOnlyList<CraftInput> Inputs)
{
    // The optional fallback read — empty unless the snapshot carries it.
    public string SubstituteTier { get; init; } = "";
    /// <summary>
    /// These defaults are empty arrays, so a recipe built without them never holds a null list.
    /// </summary>
    public IReadOnlyList<CraftSubstitute> Substitutes { get; init; } = Array.Empty<CraftSubstitute>();
    /// <summary>
    /// ItemCatalogData.Empty is used whenever no catalogue data is set.
    /// </summary>
    public ItemCatalogData Catalog { get; init; } = ItemCatalogData.Empty;
}
