using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace ObleFen.Game.WorldSim;

/// <summary>
/// Sprite-independent battle overlays: ground rings under avatars and outlines
/// around sets of range cells.
/// </summary>
public static class BattleAuraArena
{
    // Tile geometry in world pixels.
    private const int TileSize = 32;
    private const int OutlineThickness = 2;
    private const int FeetInset = 8; // pull the selection ring up to the soles

    /// <summary>Selection/target ring under the avatar, two nested translucent bands at the feet.</summary>
    public static void GroundRing(IWorldCanvas canvas, Point anchor, Color tint, int layer)
    {
        // The ring sits 24 pixels (32 - 8) below the anchor.
        var center = new Point(anchor.X, anchor.Y + TileSize - FeetInset);
        // Each layer widens the ring: layer 1 gives a 22x10 outer band.
        GroundEllipse(canvas, center, 19 + layer * 3, 8 + layer * 2, tint * 0.18f, 3);
        GroundEllipse(canvas, center, 18 + layer * 3, 7 + layer * 2, tint * 0.45f, 1);
    }

    private static void GroundEllipse(IWorldCanvas canvas, Point center, int rx, int ry, Color tint, int thickness)
    {
        foreach (var point in new BattleAuraEllipse(center, rx, ry))
        {
            // A sample is the square's top-left corner, so bands spread right and down.
            canvas.FillWorldRect(new Rectangle(point.X, point.Y, thickness, thickness), tint);
        }
    }

    /// <summary>Outlines each cell on the sides that border no other cell of the set.</summary>
    public static void RangeOutline(IWorldCanvas canvas, IReadOnlySet<Point> cells, Color tint)
    {
        // Sides shared with another cell in the set are skipped, so only the outer border is
        // drawn; an empty set draws nothing.
        foreach (var cell in cells)
        {
            // Cells are 1-based: cell (1,1) starts at world pixel (0,0).
            var x = (cell.X - 1) * TileSize;
            var y = (cell.Y - 1) * TileSize;
            if (!cells.Contains(new Point(cell.X, cell.Y - 1)))
            {
                canvas.FillWorldRect(new Rectangle(x, y, TileSize, OutlineThickness), tint);
            }
            if (!cells.Contains(new Point(cell.X, cell.Y + 1)))
            {
                canvas.FillWorldRect(new Rectangle(x, y + TileSize - OutlineThickness, TileSize, OutlineThickness), tint);
            }
            if (!cells.Contains(new Point(cell.X - 1, cell.Y)))
            {
                canvas.FillWorldRect(new Rectangle(x, y, OutlineThickness, TileSize), tint);
            }
            if (!cells.Contains(new Point(cell.X + 1, cell.Y)))
            {
                canvas.FillWorldRect(new Rectangle(x + TileSize - OutlineThickness, y, OutlineThickness, TileSize), tint);
            }
        }
    }
}

/// <summary>Enumerable ellipse samples without allocation.</summary>
public readonly struct BattleAuraEllipse(Point center, int radiusX, int radiusY)
{
    public Enumerator GetEnumerator() => new(center, radiusX, radiusY);

    public struct Enumerator(Point center, int radiusX, int radiusY)
    {
        /// <summary>
        /// Starting at -4 makes the first MoveNext yield 0 degrees: 90 samples, 0 through 356.
        /// </summary>
        private int _degree = -4;

        /// <summary>
        /// The int cast truncates toward zero, so offsets round toward the center.
        /// </summary>
        public readonly Point Current => new(
            center.X + (int) (MathF.Cos(_degree * MathF.PI / 180f) * radiusX),
            center.Y + (int) (MathF.Sin(_degree * MathF.PI / 180f) * radiusY));

        public bool MoveNext()
        {
            _degree += 4;
            return _degree < 360;
        }
    }
}
