/*
 * Builds and draws the local owner's party rows with HP and resource bars, effect pips, and the
 * hover state that other battle UI reads. Each update refreshes the aura cache and copies the
 * party rows first. It then hit-tests the pointer against the rows and pips to find the hovered
 * combatant, the effect range and the matching aura. From that it feeds the effect tooltip and,
 * through Update, the aura card. A hash of HP, SP and status across the rows drives the fade, so
 * the panel brightens on a change and dims when idle. When drawing, an active aura card takes the
 * place of the effect tooltip.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>
/// Right-side combatant readout with per-row live effects and hover cards.
/// The effect tooltip opens in the space left of the panel.
/// </summary>
public sealed class BattlePartyPanel
{
    /// <summary>
    /// A row shows every effect when it has 8 or fewer. Beyond that it shows 7 pips and uses the
    /// eighth slot for a "+N" overflow box.
    /// </summary>
    private const int MaxPips = 8;

    private readonly UiContext _ui;
    private readonly List<Combatant> _rows = [];
    private readonly BattleEffectTextView _tooltip;
    private readonly BattleAuraCard _auraCard;
    private readonly BattleAuraCache _auraCache = new();
    private readonly HudFade _fade = new();
    /// <summary>
    /// This is the hash of every row's HP, SP and status from the previous update. _haveVitals is
    /// false only before the first update, so the first frame never counts as a vitals change.
    /// </summary>
    private int _lastVitals;
    private bool _haveVitals;
    private string _owner = "";
    private IReadOnlyList<BattleAuraView> _auras = [];

    public BattlePartyPanel(UiContext ui)
    {
        _ui = ui;
        _tooltip = new BattleEffectTextView(ui.Font);
        _auraCard = new BattleAuraCard(ui.Font);
    }

    public BattleTargetInfoModel HoverTarget { get; private set; }
    public BattleEffect HoverEffect { get; private set; }
    public BattleAuraView HoverAura { get; private set; }
    public IReadOnlyList<BattleAuraView> Auras => _auras;
    public IReadOnlyList<string> TooltipText => _tooltip.Descriptions;
    public int HiddenEffects { get; private set; }
    public bool Hovering { get; private set; }

    // Idle rows settle to a quiet shell so the arena owns the screen during a
    // long enemy turn; full alpha only reappears on hover or a vitals change.
    public float ChromeAlpha => _fade.Alpha(HudFade.ChromeIdle);
    public BattleEffectTextLayout TooltipLayout => _tooltip.Layout;
    public Rectangle AuraTooltipBounds => _auraCard.Bounds;
    internal IReadOnlySet<Point> RangeCellsFor(BattleAuraView aura) => _auraCache.RangeCells(aura);

    internal void UpdateAuraCard(BattleAuraView aura, BattleHudLayout layout, int scrollDelta)
        => _auraCard.Update(aura, layout.AuraTooltipBounds, scrollDelta);

    /// <summary>
    /// Prepare refreshes content without touching the aura card. BattleHoverUi then drives the card
    /// itself with its own aura choice. The public Update path drives the card from HoverAura
    /// instead.
    /// </summary>
    internal void Prepare(PointerTracker pointer, BattleState state, string owner, BattleHudLayout layout)
        => UpdateContent(pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1), state, owner, layout, pointer.ScrollDelta);

    public void Update(PointerTracker pointer, BattleState state, string localOwner, BattleHudLayout layout)
        => Update(pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1), state, localOwner, layout, pointer.ScrollDelta);

    /// <summary>Content and aura movement without revealing the party panel.</summary>
    public void Update(Point mouse, BattleState state, string localOwner, BattleHudLayout layout, int scrollDelta = 0)
    {
        UpdateContent(mouse, state, localOwner, layout, scrollDelta);
        UpdateAuraCard(HoverAura, layout, scrollDelta);
    }

    private void UpdateContent(Point mouse, BattleState state, string localOwner, BattleHudLayout layout, int scrollDelta)
    {
        _owner = localOwner;
        var previousAuras = _auras;
        var previousAura = HoverAura;
        var previousEffect = HoverEffect;
        _auras = _auraCache.Update(state, localOwner);
        // Rows are copied in before hit-testing, because UpdateHover indexes _rows by slot against
        // the layout's party rows.
        state.CopyPartyTo(localOwner, _rows);
        var hovered = UpdateHover(mouse, state, layout);
        HoverAura = null;
        HoverEffect = null;
        if (hovered is { } range && HoverTarget is { } target)
        {
            // Only a single-pip range yields a HoverEffect. The overflow box covers several
            // effects, so it shows the tooltip but selects no individual effect or aura.
            var (start, length) = range.GetOffsetAndLength(target.Effects.Count);
            if (length == 1)
                HoverEffect = target.Effects[start];
            // When neither the aura list nor the hovered effect reference changed, the previous
            // aura record is reused. Otherwise a copy is made with the hovered effect attached, so
            // a still pointer keeps one instance across frames.
            if (HoverEffect is not null && BattleAuraView.Find(_auras, HoverEffect) is { } hoveredAura)
                HoverAura = ReferenceEquals(previousAuras, _auras) && ReferenceEquals(previousEffect, HoverEffect)
                    ? previousAura
                    : hoveredAura with { Effect = HoverEffect };
        }
        var hash = new HashCode();
        foreach (var combatant in _rows)
        {
            hash.Add(combatant.CurHp);
            hash.Add(combatant.CurSp);
            hash.Add(combatant.Status);
        }
        int vitals = hash.ToHashCode();
        // A vitals change between updates passes 120 to the fade, bringing the panel back to full
        // alpha. Hovering over a row does the same through the first argument.
        _fade.Tick(Hovering, _haveVitals && vitals != _lastVitals ? 120 : 0);
        _lastVitals = vitals;
        _haveVitals = true;
        // With no pip hovered, the tooltip gets null effects, and Range.All only fills the
        // parameter. resetOnTextChange resets the tooltip whenever the hovered effect text
        // changes.
        _tooltip.Update(hovered is not null ? HoverTarget.Effects : null, hovered ?? Range.All, layout.PartyTooltipBounds,
            scrollDelta, reset: false, resetOnTextChange: true);
    }

    private Range? UpdateHover(Point mouse, BattleState state, BattleHudLayout layout)
    {
        var previousTarget = HoverTarget;
        HoverTarget = null;
        HiddenEffects = 0;
        Hovering = false;
        // Only the first row containing the pointer counts, and a pointer at (-1, -1) matches
        // none, so all hover state stays cleared.
        for (int slot = 0; slot < _rows.Count; slot++)
        {
            var box = layout.PartyRow(slot);
            if (!box.Contains(mouse)) continue;
            Hovering = true;
            var combatant = _rows[slot];
            var effects = state.EffectsAt(combatant.Slot);
            // The existing model is kept while both the combatant and its effect list are the same
            // references, so downstream reference checks see no change.
            HoverTarget = previousTarget is not null && ReferenceEquals(previousTarget.Target, combatant)
                && ReferenceEquals(previousTarget.Effects, effects)
                ? previousTarget
                : new BattleTargetInfoModel(combatant, effects);
            // For example, 10 effects gives 7 visible pips and HiddenEffects = 3. The overflow box
            // at index 7 then maps to the range 7..10. Hovering inside a row but outside every pip
            // returns null while Hovering stays true.
            int visible = VisibleCount(effects.Count);
            HiddenEffects = effects.Count - visible;
            for (int i = 0; i < visible; i++)
                if (layout.PartyEffectBox(slot, i).Contains(mouse))
                    return i..(i + 1);
            if (HiddenEffects > 0 && layout.PartyEffectBox(slot, visible, true).Contains(mouse))
                return visible..effects.Count;
            return null;
        }
        return null;
    }

    private static int VisibleCount(int count) => count <= MaxPips ? count : MaxPips - 1;

    public void Draw(SpriteBatch batch, BattleState state, BattleHudLayout layout, int? playbackSlot = null) => Draw(new SpriteBatchUiCanvas(_ui, batch), state, layout, playbackSlot);

    public void Draw(IUiCanvas canvas, BattleState state, BattleHudLayout layout, int? playbackSlot = null)
    {
        if (_rows.Count == 0) return;
        var shell = layout.PartyContentBounds(_rows.Count);
        canvas.DrawNineSlice("ui.panel", shell, Color.White * ChromeAlpha);
        DrawTitleBar(canvas, layout);
        for (int row = 0; row < _rows.Count; row++)
        {
            var combatant = _rows[row];
            var box = layout.PartyRow(row);
            // During playback, the slot being played back is highlighted instead of the state's
            // active slot. A dead combatant is never highlighted.
            bool active = combatant.Slot == (playbackSlot ?? state.ActiveSlot) && !combatant.Dead;
            UiChrome.DataWell(canvas, box, active, ChromeAlpha);
            DrawSlot(canvas, box, combatant, active);
            DrawEffects(canvas, row, state.EffectsAt(combatant.Slot),
                (combatant.Dead ? 0.4f : 1f) * _fade.Alpha(HudFade.ContentIdle), layout);
        }
    }

    public void DrawTitleBar(IUiCanvas canvas, BattleHudLayout layout)
    {
        var box = layout.PartyTitleBounds;
        canvas.DrawNineSlice("ui.title_bar", box, Color.White * ChromeAlpha,
            new WindowTitleBar(box).TitleBounds);
        canvas.TextShadowedClipped("PARTY", box.X + 8, box.Y + 5, UiTheme.GoldTint, 1f, box);
    }

    private void DrawSlot(IUiCanvas canvas, Rectangle box, Combatant c, bool active)
    {
        float dim = (c.Dead ? 0.4f : 1f) * _fade.Alpha(HudFade.ContentIdle);
        canvas.Text(Truncate(c.Name, 12), box.X + 8, box.Y + 5,
            (active ? UiTheme.GoldTint : Color.White) * dim);
        string label = c.LevelLabel;
        canvas.Text(label, box.Right - _ui.Font.Measure(label) - 8, box.Y + 5, UiTheme.GoldTint * dim);
        var icon = new Rectangle(box.X + 8, box.Y + 20, 46, box.Height - 26);
        canvas.DrawNineSlice("ui.inset", icon, Color.White * dim);
        // When no portrait draws for the class, a 16 × 22 placeholder fitted into the icon well
        // takes its place.
        if (!canvas.DrawPortrait(c.Class + "-F1-S", icon, Color.White * dim))
            canvas.FillPlaceholder(PortraitLayout.Fit(icon, new Point(16, 22)), Color.CornflowerBlue * dim);
        if (c.Dead) canvas.TextCentered("DOWN", icon.Center.X, icon.Center.Y - 4, UiTheme.HpTint);
        int barX = icon.Right + 8, barWidth = box.Right - 8 - barX;
        StatBar.Draw(canvas, new Rectangle(barX, box.Y + 22, barWidth, 16), StatBarModel.Create("HP", c.CurHp, c.MaxHp), UiTheme.HpTint, dim);
        StatBar.Draw(canvas, new Rectangle(barX, box.Y + 40, barWidth, 16),
            StatBarModel.Create(HirelingResource.Label(c.Class), c.CurSp, c.MaxSp), HirelingResource.Tint(c.Class), dim);
    }

    private void DrawEffects(IUiCanvas canvas, int row, IReadOnlyList<BattleEffect> effects, float dim, BattleHudLayout layout)
    {
        int visible = VisibleCount(effects.Count);
        for (int i = 0; i < visible; i++)
        {
            var effect = effects[i];
            var key = BattleStatusIcons.EffectKey(effect);
            var box = layout.PartyEffectBox(row, i);
            // Aura pips are drawn as emblems tinted from the aura's source relative to the local
            // owner. The source is looked up in the current aura list and may be missing, in which
            // case null is passed. Every other effect uses its plain icon.
            if (effect.Category == "aura")
            {
                var aura = BattleAuraView.Find(_auras, effect);
                BattleAuraArt.Emblem(canvas, key, box,
                    BattleAuraView.TintFor(effect.Name, aura?.Source, _owner), dim);
            }
            else
                canvas.DrawIcon(key, box, Color.White * dim);
        }
        if (effects.Count > visible)
        {
            var box = layout.PartyEffectBox(row, visible, overflow: true);
            // The count shown is the number of hidden effects, not the total. For 10 effects this
            // draws "+3".
            canvas.TextClipped($"+{effects.Count - visible}", box.X, box.Y, UiTheme.GoldTint * dim, bounds: box);
        }
    }

    public void DrawTooltip(SpriteBatch batch) => DrawTooltip(new SpriteBatchUiCanvas(_ui, batch));

    public void DrawTooltip(IUiCanvas canvas)
    {
        // An active aura card takes precedence: it draws alone, and the effect tooltip is skipped
        // for that frame.
        if (_auraCard.IsActive)
        {
            _auraCard.Draw(canvas);
            return;
        }
        var layout = TooltipLayout;
        if (layout is null) return;
        layout.DrawTooltip(canvas);
    }

    /// <summary>
    /// Cuts the text to its first max characters with no ellipsis. Party names are shown with at
    /// most 12 characters.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];
}
