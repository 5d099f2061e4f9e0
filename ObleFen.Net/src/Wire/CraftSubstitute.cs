namespace ObleFen.Net.Wire;

/// <summary>
/// One alternate required item for a recipe row. Key is the stable
/// item id, while Item is the player-visible name.
/// </summary>
public sealed record CraftSubstitute(int Slot, string Item, bool Tradeable, string Key = "");
