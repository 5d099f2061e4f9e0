/*
 * Computes turn order for the living roster. Upcoming filters the living combatants and sorts
 * them, finds the entry the active slot maps to, and reads entries from there, wrapping past the
 * end.
 */
namespace ObleFen.Net.Session;

/// <summary>Pure battle ordering rules shared by client presentation and UI.</summary>
public static class BattleTurnOrder
{
    public static int CountLiving(IEnumerable<Combatant> roster) =>
        roster.Count(IsLivingCombatant);

    /// <summary>
    /// Living combatants in turn order, starting from the entry at or after
    /// the active slot.
    /// </summary>
    /// <remarks>
    /// A null count contains the whole living order.
    /// <paramref name="playbackSlot"/> overrides the active slot. Search wraps
    /// the last ordered slot back to the first.
    /// </remarks>
    public static IReadOnlyList<TurnEntry> Upcoming(
        BattleState state,
        string localOwner,
        int? count = null,
        int? playbackSlot = null)
    {
        int active = playbackSlot ?? state.ActiveSlot;
        // activeIsAlly is passed only when the searched slot is the state's own active slot. A
        // differing playback slot falls back to looking up that slot in the roster.
        return Upcoming(
            state.Combatants,
            active,
            localOwner,
            count,
            active == state.ActiveSlot &&
                state.ActiveIsGameControlledAlly);
    }

    public static IReadOnlyList<TurnEntry> Upcoming(
        IEnumerable<Combatant> roster,
        int activeSlot,
        string localOwner,
        int? count = null)
    {
        return Upcoming(roster, activeSlot, localOwner, count, false);
    }

    private static TurnEntry[] Upcoming(
        IEnumerable<Combatant> roster,
        int activeSlot,
        string localOwner,
        int? count,
        bool activeIsAlly)
    {
        var rows = roster.ToList();
        // Slots that are not before the party slots sort first and enemy slots sort last, each
        // group by slot number. IsEnemy is that same before-party test.
        var living = rows
            .Where(IsLivingCombatant)
            .OrderBy(c => BattleSlots.IsBeforePartySlots(c.Slot) ? 1 : 0)
            .ThenBy(c => c.Slot)
            .Select(c => new TurnEntry(
                c.Slot,
                c.Name,
                c.Class,
                BattleSlots.IsBeforePartySlots(c.Slot),
                c.Slot == activeSlot,
                BattleSlots.IsLocalPartyMember(c, localOwner)))
            .ToList();
        if (living.Count == 0) return [];

        // The search runs only when the active slot is a mob slot, a party slot or a
        // game-controlled ally; otherwise it starts at 0. An enemy active slot looks for the first
        // enemy at or after it. Any other active slot looks for the first entry at or after it, or
        // for the first enemy.
        int searchStart = (BattleSlots.IsMobSlot(activeSlot) ||
            BattleSlots.IsPartySlot(activeSlot) || activeIsAlly ||
                rows.Any(combatant => combatant.Slot == activeSlot &&
                    combatant.IsGameControlledAlly))
            ? living.FindIndex(e => BattleSlots.IsBeforePartySlots(activeSlot)
                ? e.IsEnemy && e.Slot >= activeSlot
                : e.Slot >= activeSlot || e.IsEnemy)
            : 0;
        // FindIndex returns -1 when nothing matches, and this clamps it so the list starts at the
        // first entry.
        searchStart = Math.Max(0, searchStart);

        // A negative count gives an empty result. A count above the living total repeats entries
        // through the modulo: with 3 living and count 5, the indices run 0,1,2,0,1.
        var result = new TurnEntry[Math.Max(count ?? living.Count, 0)];
        for (int i = 0; i < result.Length; i++)
        {
            TurnEntry upcoming = living[(searchStart + i) % living.Count];
            // Only the first entry may stay marked active, so a wrapped repeat of the active slot
            // is not flagged twice.
            result[i] = upcoming with { Active = i == 0 && upcoming.Active };
        }
        return result;
    }

    private static bool IsLivingCombatant(Combatant combatant) =>
        !combatant.Dead &&
            (BattleSlots.IsMobSlot(combatant.Slot) ||
                BattleSlots.IsPartySlot(combatant.Slot) ||
                combatant.IsGameControlledAlly);
}
