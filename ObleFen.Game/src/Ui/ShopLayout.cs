/*
 * Defines every rectangle of the shop window in screen pixels. Each one comes from the fixed
 * Bounds or from another rectangle here, so moving Bounds moves them all, and the properties are
 * recomputed on every read. The panel uses the same instance for drawing and for pointer hit
 * tests.
 */
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

public sealed class ShopLayout
{
    public Rectangle Bounds { get; } = new(144, 114, 800, 540);
    public Rectangle Title => WindowTitleBar.ForWindow(Bounds).Bounds;
    public WindowTitleBar Chrome => new(Title);
    public Rectangle Close => Chrome.CloseButton;
    public Rectangle Header => new(UiChrome.WindowContent(Bounds).X, Bounds.Y + 40, UiChrome.WindowContent(Bounds).Width, 80);
    public Rectangle Portrait => new(Header.X, Header.Y, 64, 64);
    public Rectangle Identity => new(Portrait.Right + 14, Portrait.Y, 430, 64);
    /// <summary>
    /// Buy starts 204 pixels left of the header's right edge and Sell follows 4 pixels after it, so
    /// Sell's right edge meets the header's: -204 + 100 + 4 + 100 = 0.
    /// </summary>
    public Rectangle Buy => new(Header.Right - 204, Header.Bottom - 32, 100, 24);
    public Rectangle Sell => new(Buy.Right + 4, Buy.Y, 100, 24);
    public const int VisibleRows = 8;
    public Rectangle List => new(UiChrome.WindowContent(Bounds).X, Header.Bottom + 12, 420, VisibleRows * 40 + 24);
    /// <summary>
    /// Rows start below a 24-pixel strip for column titles and are 40 pixels tall, so row 7 runs
    /// from List.Y + 304 to exactly the list's bottom edge at List.Y + 344.
    /// </summary>
    public Rectangle Row(int visibleIndex) => new(List.X + 4, List.Y + 24 + visibleIndex * 40, List.Width - 8, 40);
    public Rectangle Detail => new(List.Right + 16, List.Y, 324, VisibleRows * 40 + 24);
    public Rectangle ItemIcon => new(Detail.X + 8, Detail.Y + 8, 48, 48);
    public Rectangle ItemName => new(ItemIcon.Right + 12, ItemIcon.Y, Detail.Width - 80, 32);
    public Rectangle Description => new(Detail.X + 8, ItemIcon.Bottom + 14, Detail.Width - 16, 80);
    public Rectangle Minus => new(Detail.Right - 110, Description.Bottom + 18, 30, 30);
    public Rectangle Plus => new(Detail.Right - 38, Minus.Y, 30, 30);
    public Rectangle Quantity => new(Minus.Right, Minus.Y, 42, 30);
    public Rectangle Summary => new(Detail.X + 8, Minus.Bottom + 12, Detail.Width - 16, 76);
    public Rectangle Confirm => new(Detail.X + 8, Summary.Bottom + 16, Detail.Width - 16, 36);
    public Rectangle Message => new(Bounds.X + 20, List.Bottom + 4, Bounds.Width - 40, 16);
    public Rectangle Footer => new(Bounds.X + 12, Bounds.Bottom - 36, Bounds.Width - 24, 30);
}
