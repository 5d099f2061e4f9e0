/*
 * Drawing surface that UI widgets render through, adding nine-slice panels, borders, centered and
 * shadowed text, portraits and placeholder fills to the text drawing of ITextCanvas. The icon,
 * sprite and avatar members have default bodies that draw nothing, so an implementation supplies
 * them only when it can.
 */
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

public interface IUiCanvas : ITextCanvas
{
    void DrawNineSlice(string key, Rectangle rect, Color? color = null, Rectangle? clip = null);
    void DrawGrayscaleNineSlice(string key, Rectangle rect);
    void Border(Rectangle rect, Color color, int thickness = 2);
    void TextCentered(string text, int x, int y, Color color, int scale = 1);
    void TextShadowed(string text, int x, int y, Color color, float alpha = 1f, int scale = 1);
    void TextShadowedClipped(string text, int x, int y, Color color, float alpha, Rectangle bounds, int scale = 1);
    bool DrawPortrait(string key, Rectangle frame, Color? color = null);
    void FillPlaceholder(Rectangle bounds, Color color);

    /// <summary>
    /// The bool results tell callers whether anything was drawn; the defaults report false and
    /// DrawSkillIcon does nothing.
    /// </summary>
    public bool DrawItemIcon(string key, int tier, Rectangle rect, Color? tint = null, Rectangle? clip = null) => false;
    public void DrawSkillIcon(string key, int tier, Rectangle rect)
    {
    }

    public bool DrawIcon(string key, Rectangle rect, Color? color = null, Rectangle? clip = null) => false;
    public bool DrawSprite(string key, Point origin, Color tint) => false;

    public bool DrawAvatarPortrait(string bodyKey, string headKey, Rectangle frame, Color? color = null) => false;
}
