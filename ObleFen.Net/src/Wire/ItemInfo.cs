using System.Collections.Generic;
using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// Wire value describing an item. EffectAmount/EffectHpAmount/EffectSpAmount
/// and EffectKind are the flat source fields behind Effect, which is computed
/// on access rather than stored. Catalog carries the item's catalog display
/// data (Wire/ItemCatalogData).
/// </summary>
public sealed record ItemInfo(
    string Item,
    string Description,
    string Category,
    string Weight,
    string Tier,
    HirelingStats Stats,
    IReadOnlyList<string> AllowedClasses,
    string Grip,
    IReadOnlyList<SpecialModifier> SpecialModifiers,
    string TargetSkill,
    bool IsBow = false,
    bool IsArrow = false,
    bool TwoHanded = false,
    string EquipSlot = "",
    string EffectKind = "",
    int EffectAmount = 0,
    int EffectHpAmount = 0,
    int EffectSpAmount = 0)
{
    /// <summary>
    /// Items built without a catalog get the shared empty one, never null.
    /// </summary>
    public ItemCatalogData Catalog { get; init; } = ItemCatalogData.Empty;
    /// <summary>
    /// A newly built item counts as one unless Count is set.
    /// </summary>
    public int Count { get; init; } = 1;
    /// <summary>
    /// Rebuilt on every access, so a `with` copy that changes the flat effect fields also changes
    /// Effect.
    /// </summary>
    public ConsumableEffect Effect => new(EffectKind, EffectAmount, EffectHpAmount, EffectSpAmount);
}
