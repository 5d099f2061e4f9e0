namespace ObleFen.Game.WorldSim;

/// <summary>A projectile layer travelling between tile centers.</summary>
/// <param name="Start">Source world position.</param>
/// <param name="End">Destination world position.</param>
/// <param name="Duration">Flight duration in world ticks.</param>
public record struct SkillFlight(Position Start, Position End, int Duration);
