namespace ObleFen.Net.Session;

/// <summary>One character of the account roster, as the sign-in server lists it.</summary>
public sealed record CharacterSummary(string Name, string BodyModel, string Head);
