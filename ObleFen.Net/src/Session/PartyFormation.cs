using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>The author's positional slot order for the hireling arrangement:
/// a traversal order for reading, never a mutation of the roster. A move
/// transposes two positions; the generation-0 list is the identity order.</summary>
public sealed class PartyFormation
{
    readonly int _slots;
    readonly List<int> _order;

    public PartyFormation(int slots = 5)
    {
        if (slots < 1) throw new ArgumentOutOfRangeException(nameof(slots), slots, "A party has at least one slot.");
        _slots = slots;
        // Slots are numbered from 1 and positions from 0, so five slots start as [1,2,3,4,5].
        _order = [.. Enumerable.Range(1, slots)];
    }

    public IReadOnlyList<int> Order => _order;

    /// <summary>
    /// The position must lie between 0 and slots-1. Anything else throws from the list indexer.
    /// </summary>
    public int SlotAt(int position) => _order[position];

    public void Move(int from, int to, IReadOnlyList<Hireling> party)
    {
        // Equal or out-of-range positions are ignored without error.
        if (from == to || !InRange(from) || !InRange(to)) return;
        // Both slots must be held by a hireling in the given party, so a hireling is never swapped
        // with an empty slot.
        if (!party.Any(h => h.Slot == _order[from]) || !party.Any(h => h.Slot == _order[to])) return;
        (_order[from], _order[to]) = (_order[to], _order[from]);
    }

    bool InRange(int position) => position >= 0 && position < _slots;
}
