/*
 * Derives every hit and draw rectangle of the enhancement window from the one panel rectangle it
 * is given, and recomputes each one whenever it is read. Controls stack downward from the title
 * bar: first the Previous/Next row, then six result rows, then a notice area that stretches to
 * fill the space above the Enhance button at the bottom right.
 */
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>Default-scale enhancement anvil geometry: a 640x400 titled server
/// window with a 16px gutter, navigation buttons, 26px result rows, wrapped
/// result text and an action button at the bottom right.</summary>
public sealed class EnhancementLayout(Rectangle panel)
{
    public const int Width = 640;
    public const int Height = 400;
    private const int Padding = 16;
    private const int Gap = 8;
    private const int RowHeight = 26;
    private const int ButtonHeight = 28;
    private const int NavigationWidth = 80;
    private const int ActionWidth = 124;

    public WindowTitleBar Chrome => WindowTitleBar.ForWindow(panel);
    public Rectangle Previous => new(panel.X + Padding, Chrome.Bounds.Bottom + Gap, NavigationWidth, ButtonHeight);
    public Rectangle Next => new(panel.Right - Padding - NavigationWidth, Previous.Y, NavigationWidth, ButtonHeight);
    public Rectangle Enhance => new(panel.Right - Padding - ActionWidth, panel.Bottom - Padding - ButtonHeight,
        ActionWidth, ButtonHeight);
    public Rectangle Item => Row(0);
    public Rectangle Chance => Row(1);
    public Rectangle Ore => Row(2);
    public Rectangle Verdant => Row(3);
    public Rectangle Gold => Row(4);
    public Rectangle Failure => Row(5);
    /// <summary>
    /// The height is whatever remains between the Failure row and Enhance, with an 8px gap on each
    /// side; Enhance.Top is always panel.Bottom - 44.
    /// </summary>
    public Rectangle Notice => new(panel.X + Padding, Failure.Bottom + Gap,
        panel.Width - 2 * Padding, Enhance.Top - Gap - Failure.Bottom - Gap);
    private Rectangle Row(int index) => new(panel.X + Padding, Previous.Bottom + Gap + index * RowHeight,
        panel.Width - 2 * Padding, RowHeight);
}
