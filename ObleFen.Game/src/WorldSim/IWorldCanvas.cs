using Microsoft.Xna.Framework;

namespace ObleFen.Game.WorldSim;

/// <summary>
/// The drawing surface a scene's components need beyond text: the pak atlas + filled
/// panels (server window bodies, skill rows) and text that may right-align. Implemented
/// by SpriteBatchWorldCanvas.
/// </summary>
public interface IWorldCanvas
{
    /// <summary>
    /// When false, the sprite draw methods cannot draw.
    /// </summary>
    bool HasAtlas { get; }

    /// <summary>Frame for a mob's idle/step/dance clip
    /// (fixed-duration state clips + fixed-fps nine-frame dance loop).</summary>
    string MobIdleFrame(string sprite, char direction, bool dances, int animationTick);

    /// <summary>Frame for an NPC's unconditional 6fps idle-frame loop
    /// (the loop plays on every NPC by itself; extra
    /// frames chain first and unwind once per cycle).</summary>
    string NpcIdleFrame(string sprite, int animationTick);
    /// <summary>
    /// Anchor space matches DrawAnchored: zero is the registration point.
    /// </summary>
    bool TryGetSpriteBounds(string key, out Rectangle bounds);
    bool DrawAnchored(string key, int x, int y, Color color);
    /// <summary>
    /// Stretches the whole sprite into the destination.
    /// </summary>
    bool DrawScaled(string key, Rectangle destination, Color color);
    void FillWorldRect(Rectangle rect, Color color);
    int MeasureText(string text);
    void TextCentered(string text, int x, int y, Color color, int scale = 1);
    /// <summary>
    /// Falls back to a single stretch when the sprite carries no insets.
    /// </summary>
    void DrawNineSlice(string key, Rectangle rect, Color color);
}
