namespace ObleFen.Net.Wire;

/// <summary>
///     A mob sprite's footprint on the tile grid: it spans its size in columns, centered on its anchor
///     tile, and its size in rows up from the anchor's row.
/// </summary>
public static class MobFootprint {
  /// <summary>The size of a large sprite, in tiles.</summary>
  public const int LargeSize = 3;

  /// <summary>Whether a sprite of <paramref name="size"/> placed at (<paramref name="x"/>, <paramref name="y"/>) (bottom center) covers the tile.</summary>
  public static bool Contains(int x, int y, int size, int col, int row) {
    var (centerCol, bottomRow) = WorldAnchor.TileOf(x, y);
    var span = SpritePresentation.Size(size);
    // With a span of 3 the reach is 1: columns center-1 to center+1, and rows bottom-2 to bottom.
    var reach = span / 2;
    return col >= centerCol - reach
           && col <= centerCol + reach
           && row >= bottomRow - span + 1
           && row <= bottomRow;
  }
}
