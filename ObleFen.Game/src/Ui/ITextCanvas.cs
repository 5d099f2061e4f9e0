using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>
/// The drawing surface a screen's components need: a <see cref="SpriteBatch"/> for the pak
/// atlas + text. Implemented by any game-loop scene — LoginScene, CreateScreen, ServerScene.
/// </summary>
public interface ITextCanvas
{
    /// <summary>
    /// Unclipped; scale is an integer multiplier. Use TextClipped where the text must stay inside a
    /// rect.
    /// </summary>
    void Text(string text, int x, int y, Color? color = null, int scale = 1);

    /// <summary>One line clipped INTERIOR-only to a rect (Flash TextField + UIMask)
    /// — a long value can never bleed past the mask edge. Implementations that cannot clip fall back to
    /// <see cref="Text"/> (no clip configured rule).</summary>
    void TextClipped(string text, int x, int y, Color color, Rectangle bounds, int scale = 1);
}
