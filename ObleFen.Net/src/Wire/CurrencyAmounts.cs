namespace ObleFen.Net.Wire;

/// <summary>
/// The player's cash and gold amounts as reported by the server.
/// </summary>
public sealed record CurrencyAmounts(int Cash, int Gold);
