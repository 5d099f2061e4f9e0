namespace ObleFen.Game.WorldSim;

/// <summary>The direction an entity faces: 'N', 'E', 'S' or 'W'.</summary>
public record struct Facing(char Dir);
