/*
 * Draws a ground item by trying progressively simpler sprite lookups, with a gold square as the
 * fallback when there is no atlas.
 */
using Microsoft.Xna.Framework;

namespace ObleFen.Game.WorldSim;

/// <summary>Draw a client-generic Aisling ground item using its -1 sprite's bottom-center anchor.</summary>
public static class GroundItemRenderSystem
{
    private const int TileSize = 32;

    public static void Draw(IWorldCanvas canvas, string key, int x, int tileY, int groundCastOffset = 0)
    {
        if (!canvas.HasAtlas)
        {
            canvas.FillWorldRect(new Rectangle(x - 4, tileY - 4, 8, 8), Color.Gold);
            return;
        }
        if (!canvas.DrawAnchored($"{key}-1", x, tileY + groundCastOffset, Color.White))
        {
            // When the -1 sprite is missing, a sprite of known size is centred on x and vertically
            // within the tile, ignoring groundCastOffset; for example, a 20-pixel-tall sprite
            // starts 6 pixels below tileY.
            if (canvas.TryGetSpriteBounds(key, out var bounds))
                canvas.DrawScaled(key, new Rectangle(x - bounds.Width / 2, tileY + (TileSize - bounds.Height) / 2,
                    bounds.Width, bounds.Height), Color.White);
            else canvas.DrawAnchored(key, x, tileY + groundCastOffset, Color.White);
        }
    }
}
