using System;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>Item-keyed sprite and equip-frame selection from the item catalog.
/// This is stable presentation metadata: immutable item definitions, not mutable
/// inventory instances or received assets. Metadata-free essences and other plain
/// items intentionally remain unframed because their catalog rows omit the tiers.</summary>
public static class ItemSprites
{
    /// <summary>The item definition's sprite key (its file basename); empty when
    /// the server gave none, so callers keep their drawn fallback.</summary>
    public static string Key(ItemCatalogData? catalog) =>
        catalog?.SpriteKey ?? "";

    /// <summary>Lower-case rarity word shown beside a tiered item's sprite.</summary>
    public static string RarityLabel(ItemCatalogData? catalog) => FrameTier(catalog) switch
    {
        1 => "common", 2 => "rare", 3 => "epic", _ => "",
    };

    /// <summary>Rarity and the server's 1-3 visual grade, e.g. "Rare II".</summary>
    public static string RarityGradeLabel(ItemCatalogData? catalog)
    {
        // Empty unless the server opted into the rarity frame with a recognised tier.
        string rarity = RarityLabel(catalog);
        string grade = catalog?.Grade switch { 1 => "I", 2 => "II", 3 => "III", _ => "" };
        // Only the first letter is capitalised; rare with grade 2 gives "Rare II", while a missing
        // grade falls back to plain "rare".
        return rarity.Length > 0 && grade.Length > 0
            ? $"{char.ToUpperInvariant(rarity[0])}{rarity[1..]} {grade}" : rarity;
    }

    /// <summary>1/2/3 for common/rare/epic when the server opted into the rarity
    /// frame, else 0. Deliberately driven by CatalogTier while Grade is the sprite
    /// art-quality axis: never map catalog frames from Grade or omit the opt-in.</summary>
    public static int FrameTier(ItemCatalogData? catalog)
    {
        // A null catalog or a missing opt-in gives 0, which makes RarityLabel empty.
        if (catalog?.ShowRarityFrame != true) return 0;
        // Tier names match case-insensitively; any other tier also gives 0.
        var tier = catalog.CatalogTier;
        if (string.Equals(tier, "common", StringComparison.OrdinalIgnoreCase)) return 1;
        if (string.Equals(tier, "rare", StringComparison.OrdinalIgnoreCase)) return 2;
        if (string.Equals(tier, "epic", StringComparison.OrdinalIgnoreCase)) return 3;
        return 0;
    }
}
