/*
 * Compares a roster, by each member's name and class, with the one captured when the dismissal was
 * confirmed. It tells whether the roster is still untouched or now lacks exactly the removed
 * member.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>A confirmed dismissal the host has not yet applied.</summary>
internal sealed record PendingHirelingDismissal(IReadOnlyList<Hireling> OriginalRoster, int RemovedIndex, int SelectionIndex)
{
    public bool MatchesOriginal(IReadOnlyList<Hireling> roster) => Matches(roster, removed: false);
    public bool MatchesRemoval(IReadOnlyList<Hireling> roster) => Matches(roster, removed: true);

    private bool Matches(IReadOnlyList<Hireling> roster, bool removed)
    {
        if (roster.Count != OriginalRoster.Count - (removed ? 1 : 0)) return false;
        for (var i = 0; i < roster.Count; i++)
        {
            // With RemovedIndex 2 and removed true, current index 2 is checked against original 3,
            // so the dismissed member is skipped.
            var originalIndex = removed && i >= RemovedIndex ? i + 1 : i;
            var original = OriginalRoster[originalIndex];
            var current = roster[i];
            if (original.Name != current.Name || original.Class != current.Class) return false;
        }
        return true;
    }
}
