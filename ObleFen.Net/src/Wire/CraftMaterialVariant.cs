namespace ObleFen.Net.Wire;

/// <summary>
/// One pre-computed material option for a craft row, from the server's
/// auto-select.
/// </summary>
public sealed record CraftMaterialVariant(
    int Slot,           // inventory slot index
    string Key,         // item id this option draws from
    int Have,           // units available from this option
    bool Tradeable,     // variant-specific trade flag
    string QuestKey,    // quest consumption, if any
    bool VendorSellable);
