using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>Proportionally crop a source glyph without changing its sprite
/// frame or loss of precision as a clipping box crosses its boundary.</summary>
public static class GlyphClip
{
    public static (Rectangle Source, Rectangle Destination) Crop(
        Rectangle source, Rectangle destination, Rectangle bounds)
    {
        var clipped = Rectangle.Intersect(destination, bounds);
        // With no overlap, both rectangles come back empty.
        if (clipped.Width <= 0 || clipped.Height <= 0) return (Rectangle.Empty, Rectangle.Empty);
        // Multiplying before dividing keeps precision. An 8px source drawn 16px wide with 5px
        // clipped on the left starts 5*8/16 = 2 source pixels in.
        int left = source.X + (clipped.Left - destination.Left) * source.Width / destination.Width;
        int top = source.Y + (clipped.Top - destination.Top) * source.Height / destination.Height;
        // The right and bottom edges come from the destination origin, not left plus width, so
        // rounding errors do not add up.
        int right = source.X + (clipped.Right - destination.Left) * source.Width / destination.Width;
        int bottom = source.Y + (clipped.Bottom - destination.Top) * source.Height / destination.Height;
        return (new(left, top, right - left, bottom - top), clipped);
    }
}
