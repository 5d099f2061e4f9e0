// Where one remote player sits in the latest `present` frame.

namespace ObleFen.Net.Wire;

/// <summary>
/// Fields are kept as received; nothing here checks or defaults them.
/// </summary>
public sealed record PresentPlayer(string Name, string Body, int X, int Y,
                                   string Head, string Alignment);
