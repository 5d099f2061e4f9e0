/*
 * Supports the skill-book view with level bands for display, per-hireling expand state with a
 * change counter, and the filter that picks which held books a skill can consume.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public sealed record SkillBookBand(int MinLevel, int MaxLevel, string Description)
{
    /// <summary>
    /// For MinLevel 5 and MaxLevel 10, Text reads "5-10: " followed by the description.
    /// </summary>
    public string Range => $"{MinLevel}-{MaxLevel}";
    public string Text => Range + ": " + Description;
}

public sealed class SkillBookExpansion
{
    /// <summary>
    /// Keyed by slot, name and class; a hireling never set reads as collapsed.
    /// </summary>
    private readonly Dictionary<(int Slot, string Name, string Class), bool> _expanded = new();
    private bool _initialized;

    // Bumped on every change.
    public int Version { get; private set; }

    public bool IsExpanded(Hireling h)
    {
        return _expanded.GetValueOrDefault((h.Slot, h.Name, h.Class));
    }

    public void Set(Hireling h, bool value)
    {
        var key = (h.Slot, h.Name, h.Class);
        // Version moves only when a key is first written or its stored value changes.
        if (!_expanded.TryGetValue(key, out var was) || was != value)
        {
            _expanded[key] = value;
            Version++;
        }
    }

    public void Initialize(IReadOnlyList<SkillBookSection> sections)
    {
        // An empty list leaves it uninitialized, so a later call with sections still expands the
        // first hireling.
        if (_initialized || sections.Count == 0) return;
        Set(sections[0].Hireling, true);
        _initialized = true;
    }
}

public sealed record ApplicableBook(int InvSlot, string Name, int Count);

public static class SkillBooks
{
    // A skill takes only the books whose tier AND target match.
    public static IReadOnlyList<ApplicableBook> For(HirelingSkillState skill, IReadOnlyList<HeldBook> heldBooks)
    {
        // No books apply when the skill is locked, cannot train, has no positive book cost, or has
        // reached its level cap.
        if (!skill.Unlocked || !skill.CanTrain || skill.BookCost <= 0 || skill.Level >= skill.LevelCap)
            return Array.Empty<ApplicableBook>();

        return heldBooks
            .Where(b => b.Count >= skill.BookCost
                && string.Equals(b.TargetSkill, skill.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(b.Tier, skill.BookRarity, StringComparison.OrdinalIgnoreCase))
            .Select(b => new ApplicableBook(b.Slot, b.Name, b.Count))
            .ToArray();
    }
}

// One expandable table per party member.
public sealed record SkillBookSection(Hireling Hireling, IReadOnlyList<SkillBookSkill> Skills)
{
    public int UnlockedCount => Skills.Count(s => s.State.Unlocked);
}
