namespace ObleFen.Net.Wire;

/// <summary>
/// One craft-material stack from the server's crafting payload.
/// <see cref="Base"/> is the server's own is_base flag (the fixed-craft
/// base material). <see cref="Variants"/> is the server's pre-computed list
/// of in-inventory stacks for this material (empty when not HasVariantData
/// or the player carries none). <see cref="Catalog"/> holds the item's
/// catalog data.
/// </summary>
public sealed record CraftInput(string Item, string Tier, int Need)
{
    public bool Base { get; init; }

    /// <summary>
    /// False when the row carries no variant block.
    /// </summary>
    public bool HasVariantData { get; init; }

    /// <summary>
    /// Defaults to an empty array, so rows without a variant block still enumerate; check
    /// HasVariantData to tell absent data from no carried stacks.
    /// </summary>
    public IReadOnlyList<CraftMaterialVariant> Variants { get; init; } =
        Array.Empty<CraftMaterialVariant>();

    public ItemCatalogData Catalog { get; init; } = ItemCatalogData.Empty;
}
