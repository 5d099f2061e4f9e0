namespace ObleFen.Net.Session;

/// Immutable recruitment-band presentation.
public sealed record HirelingBandView(int MinLevel, int MaxLevel, string Description, bool Current);
