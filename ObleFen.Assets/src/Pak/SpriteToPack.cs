namespace ObleFen.Assets.Pak;

/// <summary>A sprite to place: its key and its (possibly trimmed) rectangle size.</summary>
public sealed record SpriteToPack(string Key, int Width, int Height);
