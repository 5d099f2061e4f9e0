namespace ObleFen.Game.WorldSim;

/// <summary>Marks an entity as a monster — it sets the hand-in-cursor lookup cursor over it.</summary>
public record struct MobMarker(string Name, bool HasBattle, bool NoDance = false, int Size = 1);
