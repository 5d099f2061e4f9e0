namespace ObleFen.Net.Wire;

/// <summary>A live ground item.</summary>
public sealed record MapItem(string Name, int X, int Y, int Slot);
