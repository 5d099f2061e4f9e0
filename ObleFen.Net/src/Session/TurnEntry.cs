namespace ObleFen.Net.Session;

/// <summary>One row of the turn order.</summary>
public sealed record TurnEntry(int Slot, string Name, string Class, bool IsEnemy, bool Active, bool IsLocal);
