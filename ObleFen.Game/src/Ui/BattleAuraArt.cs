/*
 * Draws aura emblems and caches the aura views built from battle state. An emblem is a ring traced
 * as small squares along an ellipse, plus an icon inset 3 pixels inside it. Source badges are
 * emblems laid out in a row. BattleAuraCache.Update compares the state reference, owner, grid
 * size, last occupied slot, aura tokens, and each slot's combatant and effect-list references with
 * its retained copies. It rebuilds the views through BattleAuraView.From only when one of these
 * differs. RangeCells caches range sets per source slot, name and scope against the last updated
 * state, so Update must run first.
 */
namespace ObleFen.Game.Ui;

using ObleFen.Game.WorldSim;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;

/// <summary>
/// Retained geometry shared by aura markers, badges, and tooltips.
/// </summary>
public static class BattleAuraArt
{
    /// <summary>Draws a generic aura over an inherited emblem.</summary>
    public static void Emblem(IUiCanvas canvas, string? key, Rectangle bounds, Color tint, float opacity = 1)
    {
        // The ring's radii are half the bounds, so the ellipse touches each edge, and each traced
        // point is drawn 2 pixels thick.
        Ring(canvas, bounds.Center, bounds.Width / 2, bounds.Height / 2, tint * opacity, 2);
        var icon = bounds;
        icon.Inflate(-3, -3);
        // When the keyed icon does not draw, the generic aura icon is drawn in its place.
        if (!canvas.DrawIcon(key, icon, Color.White * opacity))
        {
            canvas.DrawIcon("ui.status.aura", icon, Color.White * opacity);
        }
    }

    /// <summary>Draws a source badge at index past preceding aura badges.</summary>
    public static void SourceBadge(IUiCanvas canvas, BattleAuraView aura, Point anchor, int index)
    {
        // Badges are 18 pixels wide and spaced 19 apart, leaving a 1-pixel gap; index 2 starts 8 +
        // 38 = 46 pixels right of the anchor.
        Emblem(canvas, aura.Emblem, new Rectangle(anchor.X + 8 + index * 19, anchor.Y + 18, 18, 18), aura.Tint);
    }

    public static void Ring(IUiCanvas canvas, Point center, int rx, int ry, Color tint, int thickness = 1)
    {
        foreach (var cell in new BattleAuraEllipse(center, rx, ry))
        {
            canvas.Border(new Rectangle(cell.X, cell.Y, thickness, thickness), tint, 1);
        }
    }
}

/// <summary>
/// Retains per-slot status projection and range geometry for stable battle bounds.
/// </summary>
internal sealed class BattleAuraCache
{
    private BattleState? _state;
    private string _owner = "";
    private int _cols;
    private int _rows;
    private string[] _tokens = [];
    private Combatant[] _combatants = [];
    private IReadOnlyList<BattleEffect>[] _effects = [];
    private int _lastSlot;
    private IReadOnlyList<BattleAuraView> _views = [];
    private readonly Dictionary<(int Slot, string Name, string Scope), IReadOnlySet<Point>> _ranges = [];

    public IReadOnlyList<BattleAuraView> Update(BattleState state, string owner)
    {
        var lastSlot = state.LastOccupiedCombatantSlot;
        var changed = !ReferenceEquals(state, _state)
            || owner != _owner
            || state.Cols != _cols
            || state.Rows != _rows
            || lastSlot != _lastSlot
            || state.Aura.Count != _tokens.Length;
        // Aura tokens are compared one by one only while nothing else has changed; the count check
        // above makes the lengths equal here.
        for (var i = 0; !changed && i < _tokens.Length; i++)
        {
            changed |= _tokens[i] != state.Aura[i];
        }
        // Both arrays grow so that index lastSlot is valid; index 0 is never filled because slots
        // start at 1.
        if (_combatants.Length <= lastSlot)
        {
            Array.Resize(ref _combatants, lastSlot + 1);
            Array.Resize(ref _effects, lastSlot + 1);
            changed = true;
        }
        // Every slot's references are refreshed even once a change is found, so the next call
        // compares against current values.
        for (var i = 1; i <= lastSlot; i++)
        {
            var combatant = state.At(i);
            var effects = state.EffectsAt(i);
            changed |= !ReferenceEquals(_combatants[i], combatant) || !ReferenceEquals(_effects[i], effects);
            _combatants[i] = combatant;
            _effects[i] = effects;
        }
        if (!changed)
        {
            return _views;
        }
        // When the last occupied slot moves down, entries beyond it are released.
        if (lastSlot < _lastSlot)
        {
            Array.Clear(_combatants, lastSlot + 1, _lastSlot - lastSlot);
            Array.Clear(_effects, lastSlot + 1, _lastSlot - lastSlot);
        }
        _state = state;
        _owner = owner;
        _cols = state.Cols;
        _rows = state.Rows;
        _lastSlot = lastSlot;
        // The tokens are copied into a new array, so the next comparison uses the values seen at
        // this rebuild.
        _tokens = new string[state.Aura.Count];
        for (var i = 0; i < _tokens.Length; i++)
        {
            _tokens[i] = state.Aura[i];
        }
        _views = BattleAuraView.From(state, owner);
        // Cached ranges were computed against the previous state and are dropped.
        _ranges.Clear();
        return _views;
    }

    public IReadOnlySet<Point> RangeCells(BattleAuraView aura)
    {
        var key = (aura.Source.Slot, aura.Name, aura.Scope);
        if (!_ranges.TryGetValue(key, out var cells))
        {
            cells = aura.RangeCells(_state ?? throw new InvalidOperationException("Update the aura projection before drawing its range."));
            _ranges.Add(key, cells);
        }
        return cells;
    }
}
