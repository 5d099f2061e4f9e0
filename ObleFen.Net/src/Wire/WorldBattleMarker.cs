namespace ObleFen.Net.Wire;

/// <summary>A stand-in for a characterless battle fought in the zone; lives at <c>{id}battle{slot}Pet</c>.</summary>
public sealed record WorldBattleMarker(string Id, int? Slot = null, string? Entity = null, int X = 0, int Y = 0);
