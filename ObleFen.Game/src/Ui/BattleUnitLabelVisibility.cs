using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// Which nameplates draw this frame: a per-slot flag set, indexed by battle slot.
/// </summary>
public readonly struct BattleUnitLabelVisibility
{
    /// <summary>
    /// Scratch-buffer headroom for per-slot bool buffers, so slots beyond the battle map's width
    /// can be indexed without overrunning.
    /// </summary>
    internal const int StackBufferSlotLimit = 256;

    /// <summary>
    /// A null array shows no names. Slot 0, negative slots and slots past the array's length always
    /// read false.
    /// </summary>
    private readonly bool[]? _names;

    private BattleUnitLabelVisibility(bool[]? names) => _names = names;

    /// <summary>
    /// Names every living fighter whose plate, measured at <paramref name="scale"/>, fits beside the
    /// plates already placed: <paramref name="pinned"/> slots first and even when they overlap, then
    /// <paramref name="preferred"/> slots, then the rest by slot. <paramref name="muted"/> slots are
    /// named elsewhere and get no plate.
    /// </summary>
    public static BattleUnitLabelVisibility Calculate(BattleState state, int scale, Func<string, int, int> measure,
        ReadOnlySpan<int> pinned, ReadOnlySpan<int> muted, ReadOnlySpan<int> preferred)
    {
        var fighters = state.Combatants.ToArray();
        var names = new bool[fighters.Length == 0 ? 0 : fighters.Max(f => f.Slot) + 1];
        var placed = new List<Rectangle>();
        for (int pass = 0; pass < 3; pass++)
            foreach (var fighter in fighters)
            {
                bool pin = pinned.Contains(fighter.Slot);
                if (fighter.Dead || names[fighter.Slot] || muted.Contains(fighter.Slot)
                    || pass == 0 && !pin || pass == 1 && !preferred.Contains(fighter.Slot)) continue;
                var plate = new BattleUnitLabelLayout(fighter.X, fighter.Y).PlateBounds(measure(fighter.Name, scale));
                if (!pin && placed.Exists(other => other.Intersects(plate))) continue;
                placed.Add(plate);
                names[fighter.Slot] = true;
            }
        return new(names);
    }

    /// <summary>True when slot's nameplate draws this frame — the caller's name-pass switch.</summary>
    public bool ShowsName(int slot) =>
        _names is not null && slot >= 1 && slot < _names.Length && _names[slot];
}
