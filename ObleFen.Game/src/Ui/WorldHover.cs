using Microsoft.Xna.Framework;
using ObleFen.Net.Session;

namespace ObleFen.Game.Ui;

/// <summary>
/// Hover rectangle of a figure: 40x52, starting 20 left of and 44 above its anchor point.
/// </summary>
public static class WorldHover
{
    /// <summary>
    /// Anchor (300,200) gives (280,156,40,52); the box reaches 8 px below the anchor.
    /// </summary>
    public static Rectangle FigureRect(int x, int y) => new(x - 20, y - 44, 40, 52);
}

/// <summary>
/// Floating line of spoken text: `Name: text` wrapped to 800 px in a panel at the top of the screen, 20 px per row,
/// held 180 ticks and then faded over 60 ticks. One line at a time.
/// </summary>
public sealed class WorldNotice(UiContext ui)
{
    private SpeechLine? _seen;
    private IReadOnlyList<string> _rows = [];
    private int _ticks;

    public bool Expired => _seen is not null && _ticks >= LifetimeTicks;

    public void Update(SpeechLine? line)
    {
        // Lines are compared by reference, so a new line object restarts the timer even with the
        // same text.
        if (!ReferenceEquals(_seen, line)) { _seen = line; _ticks = 0; _rows = line == null ? [] : ui.Font.Wrap($"{line.Name}: {line.Text}", TextWidth); }
        else _ticks++;
    }

    public void Draw(IUiCanvas canvas)
    {
        if (_seen == null || Expired) return;
        // Alpha stays 1 through tick 180, is 0.5 at tick 210, and the notice expires at 240.
        float alpha = Math.Clamp((LifetimeTicks - _ticks) / (float)FadeTicks, 0f, 1f);
        // Two rows give a 56 px panel: 20 per row plus 8 padding top and bottom.
        int panelHeight = _rows.Count * RowHeight + 16;
        // The panel is 832 wide from x 128, centred on x 544, with 16 px either side of the 800 px
        // text.
        canvas.DrawNineSlice("ui.panel", new Rectangle(128, PanelTop, PanelWidth, panelHeight), Color.White * alpha);
        for (int i = 0; i < _rows.Count; i++) canvas.TextCentered(_rows[i], 544, 32 + i * RowHeight, Color.White * alpha);
    }

    private const int HoldTicks = 180;
    private const int FadeTicks = 60;
    private const int LifetimeTicks = HoldTicks + FadeTicks;
    private const int TextWidth = 800;
    private const int HorizontalPadding = 16;
    private const int VerticalPadding = 8;
    private const int PanelWidth = 832;
    private const int PanelTop = 24;
    private const int RowHeight = 20;
}
