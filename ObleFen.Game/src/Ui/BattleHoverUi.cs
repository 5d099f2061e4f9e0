/*
 * Tracks what the pointer is over in a battle and draws the hover layers on top of the party
 * panel. Each Update runs the party panel first, then resolves a target, either the hovered party
 * row or the arena cell under the pointer, and then selects the auras to show. The aura ranges are
 * recomputed only when their inputs change. The aura card and the target card share the scroll
 * wheel. Clear resets all of this when the view closes. Draw layers the panel, the target card and
 * then the tooltip, which sits on top.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

// Pure presentation: owns the panel list/tooltip and aura-card instances plus
// hover memory. The battle view stays the workflow seam; this type only updates
// state and draws. The hover buffer is cleared when the view closes, so
// reopening never inherits a stale tooltip.
internal sealed class BattleHoverUi
{
    private readonly BattlePartyPanel _party;
    private readonly BattleTargetInfo _card;
    private IReadOnlyList<BattleAuraView> _hoverSnapshot;
    private int? _hoverSlot;
    private BattleEffect _hoverEffect;
    private bool _hoveringEffectTooltip;
    public IReadOnlyList<BattleAuraView> Auras { get; private set; } = [];
    public IReadOnlyList<BattleAuraView> HoverAuras { get; private set; } = [];
    public IReadOnlyList<(BattleAuraView Aura, IReadOnlySet<Point> Cells)> AuraRanges { get; private set; } = [];

    public BattleHoverUi(UiContext ui)
    {
        _party = new BattlePartyPanel(ui);
        _card = new BattleTargetInfo(ui);
    }

    public BattleTargetInfoModel Target { get; private set; }
    public IReadOnlyList<string> EffectTooltip => _party.TooltipText;
    public Rectangle AuraTooltipBounds => _party.AuraTooltipBounds;

    /// <summary>
    /// The arena cell is resolved only when no party row is hovered and the field is not blocked,
    /// so a hovered row wins over the tile under the pointer. The returned cell, or null, is what
    /// the caller acts on.
    /// </summary>
    public Point? Update(PointerTracker pointer, BattleState state, string owner, BattleHudLayout layout, bool fieldBlocked)
    {
        _party.Prepare(pointer, state, owner, layout);
        var cell = pointer.Inside && !fieldBlocked && !_party.Hovering
            ? layout.CellAt(pointer.X, pointer.Y)
            : null;
        Target = _party.HoverTarget ?? (cell is { } c ? BattleTargetInfoModel.At(state, c.X, c.Y) : null);
        Auras = _party.Auras;
        UpdateAuraSelection();
        _party.UpdateAuraCard(HoverAuras.Count > 0 ? HoverAuras[0] : null, layout, pointer.ScrollDelta);
        // The target card gets the scroll wheel only while no effect tooltip is open, so one wheel
        // step never scrolls two panels at once.
        _card.Update(Target, layout, EffectTooltip.Count == 0 ? pointer.ScrollDelta : 0);
        return cell;
    }

    private void UpdateAuraSelection()
    {
        var slot = Target?.Target.Slot;
        var effect = _party.HoverEffect;
        var tooltip = EffectTooltip.Count > 0;
        // The aura lists are compared by reference. An unchanged aura list, slot, effect and
        // tooltip state returns early and keeps the existing HoverAuras and AuraRanges instances,
        // so range cells are not rebuilt every frame.
        if (ReferenceEquals(Auras, _hoverSnapshot) && slot == _hoverSlot && ReferenceEquals(effect, _hoverEffect)
            && tooltip == _hoveringEffectTooltip)
            return;
        _hoverSnapshot = Auras;
        _hoverSlot = slot;
        _hoverEffect = effect;
        _hoveringEffectTooltip = tooltip;
        HoverAuras = BattleAuraView.ForHover(Auras, slot, effect, tooltip);
        if (HoverAuras.Count == 0)
        {
            AuraRanges = [];
            return;
        }
        var ranges = new List<(BattleAuraView Aura, IReadOnlySet<Point> Cells)>(HoverAuras.Count);
        foreach (var aura in HoverAuras)
            ranges.Add((aura, _party.RangeCellsFor(aura)));
        AuraRanges = ranges;
    }

    public void Clear(BattleState state, string owner, BattleHudLayout layout)
    {
        // Passing (-1, -1) lands outside every party row, so the panel drops its hover target,
        // effect and tooltip while still refreshing its content.
        _party.Update(new Point(-1, -1), state, owner, layout);
        Target = null;
        Auras = _party.Auras;
        HoverAuras = [];
        AuraRanges = [];
        // Nulling the snapshot makes the next reference comparison fail for any non-null aura
        // list, so the first Update after reopening recomputes the hover auras.
        _hoverSnapshot = null;
        _card.Update(null, layout, 0);
    }

    public void Draw(SpriteBatch batch, BattleState state, BattleHudLayout layout, int? playbackSlot = null)
    {
        _party.Draw(batch, state, layout, playbackSlot);
        // The target card is hidden while an aura selection or effect tooltip is showing, because
        // those use the same screen area. DrawTooltip runs last so it draws above everything else.
        if (HoverAuras.Count == 0 && EffectTooltip.Count == 0)
            _card.Draw(batch);
        _party.DrawTooltip(batch);
    }
}
