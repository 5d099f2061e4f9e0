namespace ObleFen.Net.City;

/// <summary>One remembered-login call: its value, or the error that stopped it, and the remember
/// state after it.</summary>
public sealed record RememberedLoginResult<T>(T? Value, string? Error, RememberedLoginState State);
