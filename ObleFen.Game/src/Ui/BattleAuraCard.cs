/*
 * Keeps the tooltip card for one selected aura. Update rebuilds the text layout from the card
 * lines after the name, but only when the aura's name, source, scope, effect or area changes.
 * Otherwise the existing layout, and its scroll position, is kept. The card's height is a 44-pixel
 * header plus the measured text height.
 */
namespace ObleFen.Game.Ui;

using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

/// <summary>
/// Retains the aura cell card's measured text and rendered bounds.
/// </summary>
public sealed class BattleAuraCard
{
    private readonly BitmapFont font;
    private BattleAuraView? _aura;
    private BattleEffectTextLayout? _text;
    private Rectangle _bounds;
    private Rectangle _area;

    public BattleAuraCard(BitmapFont font)
    {
        this.font = font;
    }

    public bool IsActive => _aura != null;

    /// <summary>The currently rendered card bounds, not the unreserved text area.</summary>
    public Rectangle Bounds => IsActive ? _bounds : Rectangle.Empty;

    /// <summary>Updates the selected aura and viewport, preserving an unchanged scroll offset.</summary>
    public void Update(BattleAuraView? aura, Rectangle area, int scrollDelta = 0)
    {
        if (aura == null)
        {
            _aura = null;
            _text = null;
            return;
        }
        // Text starts below the 44-pixel header and is never shorter than 36 pixels, even in a
        // small area.
        var textArea = new Rectangle(area.X, area.Y + 44, area.Width, Math.Max(36, area.Height - 44));
        if (_aura == null
            || aura.Name != _aura.Name
            || aura.Source.Slot != _aura.Source.Slot
            || aura.Source.Name != _aura.Source.Name
            || aura.Scope != _aura.Scope
            || aura.Effect != _aura.Effect
            || area != _area)
        {
            _text = new BattleEffectTextLayout(aura.CardLines.Skip(1), textArea, font);
            _area = area;
        }
        _aura = aura;
        // Each scroll unit moves the text 3 pixels; a delta of 1 lowers the scroll offset by 3.
        _text = _text.ScrolledTo(_text.Scroll - scrollDelta * 3);
        _bounds = new Rectangle(area.X, area.Y, area.Width, 44 + _text.Bounds.Height);
    }

    public void Draw(IUiCanvas canvas)
    {
        // Nothing is drawn until Update has been given a non-null aura.
        if (_aura == null || _text == null)
        {
            return;
        }
        _text.DrawTooltip(canvas, _bounds);
        BattleAuraArt.Emblem(canvas, _aura.Emblem, new Rectangle(_bounds.X + 10, _bounds.Y + 8, 30, 30), _aura.Tint);
        canvas.TextClipped(_aura.Name, _bounds.X + 48, _bounds.Y + 16, _aura.Tint, _bounds);
    }
}
