using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// Title bar: a nine-sliced strip under the draggable title text, with the close button square at its right edge.
/// </summary>
public readonly record struct WindowTitleBar(Rectangle Bounds)
{
    /// <summary>
    /// The bar is inset 8 px on each side and is 24 tall: window (100,50,400,300) gives bar
    /// (108,58,384,24).
    /// </summary>
    public static WindowTitleBar ForWindow(Rectangle window) => new(new Rectangle(window.X + 8, window.Y + 8, window.Width - 16, 24));

    /// <summary>
    /// The close square's side is the bar height. TitleBounds excludes it, here (108,58,360,24)
    /// beside close (468,58,24,24).
    /// </summary>
    public Rectangle CloseButton => new(Bounds.Right - Bounds.Height, Bounds.Y, Bounds.Height, Bounds.Height);
    public Rectangle TitleBounds => new(Bounds.X, Bounds.Y, Bounds.Width - Bounds.Height, Bounds.Height);
    public bool HitClose(Point pointer) => CloseButton.Contains(pointer);

    /// <summary>Title text is clipped to the title strip (and the optional clip) instead of being truncated in each window implementation.</summary>
    public void Draw(IUiCanvas canvas, BitmapFont font, string title, Point pointer, Rectangle? titleClip = null)
    {
        DrawBackground(canvas, titleClip);

        Rectangle textBounds = TitleBounds;
        if (titleClip is { } textClip) textBounds = Rectangle.Intersect(textBounds, textClip);
        canvas.TextShadowedClipped(title, textBounds.X + 10, Bounds.Y + (Bounds.Height - font.LineHeight) / 2, UiTheme.GoldTint, 1f, textBounds);
        DrawClose(canvas, pointer);
    }

    public void DrawBackground(IUiCanvas canvas, Rectangle? titleClip = null)
    {
        if (titleClip is { } clip)
        {
            canvas.DrawNineSlice("ui.title_bar", Bounds, Color.White, Rectangle.Intersect(TitleBounds, clip));
            return;
        }
        canvas.DrawNineSlice("ui.title_bar", Bounds, Color.White, TitleBounds);
    }

    public void DrawClose(IUiCanvas canvas, Point pointer)
    {
        Rectangle button = CloseButton;
        string icon = HitClose(pointer) ? "ui.close.hover" : "ui.close.normal";
        // The icon is at most 20 px and centred, leaving 2 px on each side on a 24 px bar.
        int icon_size = Math.Min(20, button.Height);
        canvas.DrawIcon(icon, new Rectangle(button.Center.X - icon_size / 2, button.Center.Y - icon_size / 2, icon_size, icon_size));
    }
}
