/*
 * Builds the display data for the skill book screen. SkillBookView turns each hireling in the
 * party into a SkillBookSection. Each of that hireling's skill states is wrapped in a
 * SkillBookSkill, paired with the books that SkillBooks.For selects from the held books. The
 * view's totals are summed across the sections. Each SkillBookSkill works out its description,
 * next-step line, band ladder, labels and progress once, from a single HirelingSkillState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>One skill's full progression plus the books that can be applied to it.</summary>
public sealed class SkillBookSkill
{
    public SkillBookSkill(HirelingSkillState state, IReadOnlyList<ApplicableBook> books)
    {
        State = state;
        Books = books;

        var bands = state.Bands ?? Array.Empty<HirelingSkillBand>();
        var active = state.BandAt(state.Level);
        // The description falls back in order: the state's own description, then the active band's
        // (if unlocked) or the first band's (if locked), then a placeholder. An unlocked skill
        // with no band at its level goes straight to the placeholder.
        Description = state.Description
            ?? (state.Unlocked ? active : bands.Count > 0 ? bands[0] : null)?.Description
            ?? "Skill details unavailable";
        // A positive BookCost shows the book requirement. Otherwise the first band in list order
        // with MinLevel above the current level is shown; for example, at level 7 with bands
        // starting at 1 and 10 the result is "Next at Lv 10". If no band qualifies, the line reads
        // "Max tier".
        NextLine = state.BookCost <= 0
            ? bands.Count == 0 || state.Unlocked && active is null
                ? "Progression unavailable"
                : bands.FirstOrDefault(b => b.MinLevel > state.Level) is { } nextBand
                    ? $"Next at Lv {nextBand.MinLevel} -> {nextBand.Description}"
                    : "Max tier"
            : $"Next: hireling LV {state.NextLevelRequirement}, {state.BookCost} {state.BookRarity} books";
        Ladder = bands.Select(b => new SkillBookBand(b.MinLevel, b.MaxLevel, b.Description)).ToArray();
    }

    public HirelingSkillState State { get; }
    public string Description { get; }
    public string NextLine { get; }
    public IReadOnlyList<SkillBookBand> Ladder { get; }
    public string TierLabel => $"Tier {State.Tier}";

    public string LevelLabel => State.Unlocked
        ? $"Lv {State.Level}/{(State.LevelCap > 0 ? State.LevelCap.ToString(CultureInfo.InvariantCulture) : "-")}"
        : $"LV {State.UnlockLevel}";

    /// <summary>
    /// A cap of zero or less gives 0 instead of dividing by zero. Level 3 with cap 12 gives 0.25,
    /// and the result is clamped to between 0 and 1.
    /// </summary>
    public double Progress => State.LevelCap <= 0
        ? 0
        : Math.Clamp(State.Level / (double)State.LevelCap, 0, 1);

    public IReadOnlyList<ApplicableBook> Books { get; }
}

public sealed class SkillBookView
{
    public SkillBookView(IReadOnlyList<Hireling> party, IReadOnlyList<HeldBook> books)
    {
        Sections = party.Select(h => new SkillBookSection(h, (h.Skills ?? Array.Empty<HirelingSkillState>())
            .Select(s => new SkillBookSkill(s, SkillBooks.For(s, books))).ToArray())).ToArray();
    }

    public IReadOnlyList<SkillBookSection> Sections { get; }
    public int SkillCount => Sections.Sum(s => s.Skills.Count);
    public int UnlockedCount => Sections.Sum(s => s.UnlockedCount);
    public string Summary => $"{Sections.Count} {(Sections.Count == 1 ? "hireling" : "hirelings")} · {UnlockedCount} of {SkillCount} skills unlocked";
}
