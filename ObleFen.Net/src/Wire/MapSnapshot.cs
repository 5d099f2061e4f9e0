namespace ObleFen.Net.Wire;

/// <summary>Occupants of a map: NPCs, ground items, and other players.</summary>
public sealed record MapSnapshot(
    string MapId,
    string Name,
    string MobsRaw,
    IReadOnlyList<MapItem> Items,
    IReadOnlyList<PresentPlayer> Players);
