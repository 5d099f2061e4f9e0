/*
 * Draws and tracks a fixed-size region map window that opens and closes by toggle or by its close
 * button. Update records the pointer as hover state, with (-1, -1) meaning no hover, and Draw and
 * DrawTitleBar pass that point to the title bar chrome for highlighting. Draw stacks a panel, the
 * title bar, a parchment well with a grid and a position marker, then caption lines under the
 * well. Drawing does nothing while the window is closed.
 */
namespace ObleFen.Game.Ui;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>Region map window.</summary>
public sealed class MapWindow(UiContext ui) : IWindow, IKeyboardTarget
{
    private const int PanelWidth = 420;
    private const int PanelHeight = 340;

    public Point Position { get; set; } = new(194, 194);
    /// <summary>
    /// (-1, -1) stands for "pointer not over this window", so hit tests against it miss.
    /// </summary>
    private Point _mouse = new(-1, -1);

    public bool Open { get; private set; }

    public string Key => "map";

    public Point Size => new(PanelWidth, PanelHeight);

    public Rectangle Bounds => new(Position.X, Position.Y, PanelWidth, PanelHeight);

    public WindowTitleBar TitleChrome => WindowTitleBar.ForWindow(Bounds);

    public Rectangle TitleBar => TitleChrome.TitleBounds;

    public Rectangle CloseButton => TitleChrome.CloseButton;

    public void Update(PointerTracker pointer)
    {
        // An outside pointer resets hover rather than keeping the last inside point, so a stale
        // hover cannot survive.
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
        // A click reaching a closed window is ignored, even where its close button would sit.
        if (Open && pointer.Clicked && TitleChrome.HitClose(_mouse))
        {
            Close();
        }
    }

    public void Toggle() => Open = !Open;

    public void ClearHover() => _mouse = new Point(-1, -1);

    public void DrawTitleBar(IUiCanvas canvas)
    {
        if (!Open)
        {
            return;
        }

        TitleChrome.Draw(canvas, ui.Font, "MAP", _mouse);
    }

    public void Close() => Open = false;

    /// <summary>Draws the placeholder region map.</summary>
    public void Draw(SpriteBatch batch, string mapId, string mapName) =>
        Draw(new SpriteBatchUiCanvas(ui, batch), mapId, mapName);

    public void Draw(IUiCanvas canvas, string mapId, string mapName)
    {
        if (!Open)
        {
            return;
        }

        var bounds = Bounds;
        canvas.DrawNineSlice("ui.panel", bounds);
        var title = TitleChrome.Bounds;
        DrawTitleBar(canvas);
        var content = UiChrome.WindowContent(bounds);
        // The well starts 10 px under the title bar and spans the content width; at the 340 px
        // panel height it is 340 - 116 = 224 px tall, leaving room for the captions below it.
        var well = new Rectangle(content.X, title.Bottom + 10, content.Width, bounds.Height - 116);
        canvas.DrawNineSlice("ui.quest.parchment", well);
        DrawPlaceholderGrid(canvas, well);
        DrawMarker(canvas, well, mapId);
        canvas.Text("You are here", content.X, well.Bottom + 12, UiChrome.Muted);
        // An empty map name falls back to the map id. The x offset of 116 lines the value up after
        // the "You are here" label.
        canvas.Text(mapName.Length > 0 ? mapName : mapId, bounds.X + 116, well.Bottom + 12, Color.White);
        canvas.Text("Region map — placeholder art", content.X, well.Bottom + 32, UiChrome.Muted);
    }

    private void DrawPlaceholderGrid(IUiCanvas canvas, Rectangle well)
    {
        canvas.TextCentered("REGION MAP", well.Center.X, well.Center.Y - 8, UiTheme.ParchmentInk);
        // Three vertical lines at quarter widths. Multiplying before the integer division keeps
        // the rounding error under a pixel, e.g. a 392 px well puts them at 98, 196 and 294.
        for (var i = 1; i < 4; i++)
        {
            var x = well.X + (well.Width * i / 4);
            canvas.FillPlaceholder(new Rectangle(x, well.Y + 4, 1, well.Height - 8), GridLine);
        }

        // Two horizontal lines at thirds. Both sets are inset 4 px from the well edges.
        for (var i = 1; i < 3; i++)
        {
            var y = well.Y + (well.Height * i / 3);
            canvas.FillPlaceholder(new Rectangle(well.X + 4, y, well.Width - 8, 1), GridLine);
        }
    }

    private void DrawMarker(IUiCanvas canvas, Rectangle well, string mapId)
    {
        // Marker returns fractions of the well size, so a (0.5, 0.5) marker in a 392×224 well sits
        // 196 px right and 112 px down from its corner.
        var (xNorm, yNorm) = Net.Session.RegionMap.Marker(mapId);
        var x = well.X + (int)(well.Width * xNorm);
        var y = well.Y + (int)(well.Height * yNorm);
        // Both the 12 px ring and the 6 px dot are centred on the computed point.
        canvas.Border(new Rectangle(x - 6, y - 6, 12, 12), UiTheme.GoldTint, 2);
        canvas.FillPlaceholder(new Rectangle(x - 3, y - 3, 6, 6), UiTheme.HpTint);
    }

    private static readonly Color GridLine = new(142, 113, 75);

}
