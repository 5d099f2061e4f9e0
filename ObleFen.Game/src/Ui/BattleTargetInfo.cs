using ObleFen.Net.Session;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>
/// Shows the name, level label, and a live HP bar for the current target combatant, plus the
/// damage│heal text an authored states row (<see cref="BattleEffectTextView"/>) names for them.
/// </summary>
public sealed class BattleTargetInfo
{
    private readonly UiContext _ui;
    private BattleTargetInfoModel? _model;
    private readonly BattleEffectTextView _effectText;

    /// <param name="ui">Font and drawing context, which must outlive this.</param>
    public BattleTargetInfo(UiContext ui)
    {
        _ui = ui;
        _effectText = new BattleEffectTextView(ui.Font, shadowed: true);
    }

    /// <summary>The laid-out effect-text rows, if any.</summary>
    public BattleEffectTextLayout? EffectLayout => _effectText.Layout;

    /// <summary>The card's bounds: the header joined with the effect text, or empty when hidden.</summary>
    public Rectangle Bounds { get; private set; }

    /// <summary>Refreshes for <paramref name="model"/>, or hides when null (empty target, or a lock that lost its subject).</summary>
    public void Update(BattleTargetInfoModel? model, BattleHudLayout layout, int scrollDelta = 0)
    {
        // True whenever the target slot differs from the last one, including switching to or from
        // no target. It makes the effect text restart rather than keep its old scroll.
        var restart = model?.Target.Slot != _model?.Target.Slot;
        _model = model;
        _effectText.Update(model?.Effects, Range.All, layout.TargetEffectsBounds, scrollDelta, restart);
        // With no laid-out effect text the bounds stay empty even when a model is set, since the
        // card's size comes from the union of header and text.
        Bounds = EffectLayout is { } text
            ? Rectangle.Union(layout.TargetHeaderBounds, text.Bounds)
            : Rectangle.Empty;
    }

    /// <summary>Draws the header and the authored effect row, if any.</summary>
    public void Draw(SpriteBatch batch)
    {
        if (_model is not { } model) return;
        var target = model.Target;
        var bounds = Bounds;
        _ui.Theme.DrawNineSlice(batch, "ui.tooltip", bounds, Color.White);

        var headerLeft = bounds.X + 12;
        _ui.Text(batch, Truncate(target.Name, 16), headerLeft, bounds.Y + 10, Color.White, scale: 1);
        var label = model.LevelLabel;
        // The label is right-aligned with the same 12px inset the name uses on the left.
        _ui.Text(batch, label, bounds.Right - _ui.Font.Measure(label) - 12, bounds.Y + 10, UiTheme.GoldTint, scale: 1);

        var barY = bounds.Y + 30;
        // The width minus 24 leaves the bar 12px clear of each edge, matching the name inset.
        StatBar.Draw(_ui, batch, headerLeft, barY, bounds.Width - 24, "HP", UiTheme.HpTint, target.CurHp, target.MaxHp);

        EffectLayout?.Draw(batch, _ui);
    }

    /// <summary>
    /// This cuts by UTF-16 char count with no ellipsis. For example, a 20-char name keeps its first
    /// 16 chars.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];
}
