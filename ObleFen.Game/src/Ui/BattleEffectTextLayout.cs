/*
 * Wraps effect descriptions into a bounded, scrollable text window and keeps it in step with the
 * current selection. BattleEffectTextLayout is immutable: its constructor wraps each description
 * to the area width less 24 pixels, works out how many lines fit, clamps the scroll and sizes its
 * bounds from the top or bottom edge of the area. BattleEffectTextView holds the last effect list,
 * range and area. Each Update turns the wheel delta into a scroll offset and builds a new layout
 * only when the selection or area changes, otherwise only rescrolling the existing one.
 */
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>Pure wrapping and scrolling rules for an action's effect text window.</summary>
public sealed class BattleEffectTextLayout
{
    private readonly Rectangle _area;
    private readonly int _lineHeight;
    private readonly int _maxScroll;
    private readonly bool _anchorAtTop;
    private readonly bool _shadowed;

    /// <summary>Wrap every selected description individually and clamp the scroll.</summary>
    public BattleEffectTextLayout(
        IEnumerable<string> descriptions, Rectangle area, BitmapFont font,
        int scroll = 0, bool anchorAtTop = false, bool shadowed = false) : this(descriptions.SelectMany(text => font.Wrap(text, area.Width - 24)).ToArray(),
            area, font.LineHeight, scroll, anchorAtTop, shadowed) { }

    private BattleEffectTextLayout(IReadOnlyList<string> lines, Rectangle area, int lineHeight, int scroll, bool anchorAtTop, bool shadowed)
    {
        _area = area;
        _lineHeight = lineHeight;
        _anchorAtTop = anchorAtTop;
        _shadowed = shadowed;
        Lines = lines;
        // The 20 pixels are 10 of padding above and 10 below the text. Example: height 100 and
        // line height 16 fit 80 / 16 = 5 lines; 7 lines overflow, so one row is kept for the
        // scroll cue, leaving 4 visible lines and a maximum scroll of 3.
        var visible = Math.Max(1, (area.Height - 20) / lineHeight);
        Scrollable = Lines.Count > visible;
        if (Scrollable) visible = Math.Max(1, visible - 1);
        _maxScroll = Math.Max(0, Lines.Count - visible);
        Scroll = Math.Clamp(scroll, 0, _maxScroll);
        VisibleLines = Lines.Skip(Scroll).Take(visible).ToArray();
        var height = 20 + (VisibleLines.Count + (Scrollable ? 1 : 0)) * lineHeight;
        // When not anchored at the top, the panel grows upward from the area's bottom edge; 4
        // lines plus the cue at 16 pixels each give a height of 20 + 5 * 16 = 100.
        Bounds = new Rectangle(area.X, anchorAtTop ? area.Top : area.Bottom - height, area.Width, height);
    }

    public Rectangle Bounds { get; }
    public IReadOnlyList<string> Lines { get; }
    public IReadOnlyList<string> VisibleLines { get; }
    public bool Scrollable { get; }
    public int Scroll { get; }

    /// <summary>
    /// Returns the same instance when the clamped offset is unchanged, so the wrapped lines are not
    /// rebuilt.
    /// </summary>
    internal BattleEffectTextLayout ScrolledTo(int scroll) =>
        Math.Clamp(scroll, 0, _maxScroll) == Scroll ? this
            : new BattleEffectTextLayout(Lines, _area, _lineHeight, scroll, _anchorAtTop, _shadowed);

    /// <summary>Draw the wrapped visible window through a sprite-batch canvas.</summary>
    public void Draw(SpriteBatch batch, UiContext ui) => Draw(new SpriteBatchUiCanvas(ui, batch));

    /// <summary>Draw the panel, the visible lines and the scroll cue.</summary>
    public void DrawTooltip(IUiCanvas canvas, Rectangle? bounds = null)
    {
        // Only the panel uses the override rectangle; the text is still placed from Bounds.
        canvas.DrawNineSlice("ui.tooltip", bounds ?? Bounds, Color.White);
        Draw(canvas);
    }

    public void Draw(IUiCanvas canvas)
    {
        var y = Bounds.Y + 10;
        foreach (var line in VisibleLines)
        {
            Line(canvas, line, y, Color.White);
            y += _lineHeight;
        }
        if (Scrollable)
            Line(canvas, "Wheel: scroll effects", y, UiTheme.GoldTint);
    }

    private void Line(IUiCanvas canvas, string text, int y, Color color)
    {
        // The 12-pixel indent is half of the 24-pixel wrap margin.
        if (_shadowed) canvas.TextShadowed(text, Bounds.X + 12, y, color, 1f);
        else canvas.Text(text, Bounds.X + 12, y, color);
    }
}

/// <summary>Retained effect-description text for battle action panels.</summary>
internal sealed class BattleEffectTextView(BitmapFont font, bool anchorAtTop = false, bool shadowed = false)
{
    private IReadOnlyList<BattleEffect>? _effects;
    private Range _selection;
    private Rectangle _area;

    public BattleEffectTextLayout? Layout { get; private set; }
    public IReadOnlyList<string> Descriptions { get; private set; } = [];

    public void Update(
        IReadOnlyList<BattleEffect>? effects, Range selection,
        Rectangle area, int scrollDelta, bool reset, bool resetOnTextChange = false)
    {
        // Forgetting the previous list means the next non-null list always counts as a change.
        if (effects is null)
        {
            _effects = null;
            Descriptions = [];
            Layout = null;
            return;
        }
        // A change is detected by reference, so a new list with identical contents still rebuilds
        // the descriptions.
        var changedSelection = !ReferenceEquals(effects, _effects) || !selection.Equals(_selection);
        if (changedSelection)
        {
            var (start, length) = selection.GetOffsetAndLength(effects.Count);
            var descriptions = new string[length];
            for (var i = 0; i < length; i++) descriptions[i] = effects[start + i].Tooltip;
            // With resetOnTextChange set, the scroll returns to the top only when the description
            // text actually differs.
            reset |= resetOnTextChange && !descriptions.SequenceEqual(Descriptions);
            Descriptions = descriptions;
            _effects = effects;
            _selection = selection;
        }
        // Each wheel notch moves three lines and a positive delta scrolls up; for example, scroll
        // 5 with delta 1 becomes 2, and the layout clamps the result.
        var scroll = reset ? 0 : (Layout?.Scroll ?? 0) - scrollDelta * 3;
        Layout = changedSelection || area != _area || Layout is null
            ? new(Descriptions, area, font, scroll, anchorAtTop, shadowed)
            : Layout.ScrolledTo(scroll);
        _area = area;
    }
}
