namespace ObleFen.Game.WorldSim;

/// <summary>Marks a hireling standing on the ground, with its class and hit points.</summary>
public record struct GroundHirelingMarker(string Class, int Hp, int HpMax);
