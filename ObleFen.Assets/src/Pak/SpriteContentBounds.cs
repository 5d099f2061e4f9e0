namespace ObleFen.Assets.Pak;

/// <summary>
/// The tight bounding box of a cel's drawn pixels, in <em>cel pixel space</em> (origin = the cel's top-left).
/// </summary>
public readonly record struct SpriteContentBounds(int X, int Y, int W, int H);
