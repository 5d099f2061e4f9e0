namespace ObleFen.Net.Session;

/// <summary>The three numbers of a <c>MyStats</c> push, in wire order; nothing reads them by name yet.</summary>
public sealed record CharacterStats(int A, int B, int C);
