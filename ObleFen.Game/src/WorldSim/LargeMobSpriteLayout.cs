using Microsoft.Xna.Framework;

namespace ObleFen.Game.WorldSim;

/// <summary>A multi-tile mob box supplies the sprite's centre and render floor; smaller boxes preserve sprite size.</summary>
public static class LargeMobSpriteLayout
{
    /// <summary>
    /// Example: footprint (0,0,64,64) with an 80×96 sprite gives (-8,-32,80,96). A sprite smaller
    /// in either dimension fills the footprint.
    /// </summary>
    public static Rectangle CanvasBounds(Rectangle footprint, Rectangle spriteBounds) =>
        spriteBounds.Width >= footprint.Width && spriteBounds.Height >= footprint.Height
            ? new Rectangle(footprint.Center.X - spriteBounds.Width / 2,
                footprint.Bottom - spriteBounds.Height, spriteBounds.Width, spriteBounds.Height)
            : footprint;
}
