/*
 * Wraps a hireling skill's state and a levels-to-go count as display text. The constructor
 * precomputes the progression preview and band views once. The unlock, subtitle and cost strings
 * are rebuilt from State on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public sealed class HirelingSkillCard
{
    public HirelingSkillCard(HirelingSkillState state, int levelsToGo)
    {
        State = state;
        LevelsToGo = levelsToGo;
        // A null Bands list counts as empty, so the preview becomes "" and Bands an empty array.
        // Two bands described "A" and "B" give "A -> B".
        ProgressionPreview = string.Join(" -> ",
            (state.Bands ?? Array.Empty<HirelingSkillBand>()).Select(b => b.Description));
        // A band is marked current only for an unlocked skill whose Level lies in the inclusive
        // MinLevel..MaxLevel range. A locked skill marks no band.
        Bands = (state.Bands ?? Array.Empty<HirelingSkillBand>()).Select(b => new HirelingBandView(
            b.MinLevel,
            b.MaxLevel,
            b.Description,
            state.Unlocked && state.Level >= b.MinLevel && state.Level <= b.MaxLevel))
            .ToArray();
    }

    public HirelingSkillState State { get; }

    public int LevelsToGo { get; }

    /// <summary>
    /// Picks the singular for exactly one: 1 gives "1 level", 3 gives "3 levels".
    /// </summary>
    public string UnlockSummary =>
        $"Unlocks at LV {State.UnlockLevel} · {LevelsToGo} {(LevelsToGo == 1 ? "level" : "levels")} to go";

    public string Subtitle => $"{HirelingSkills.KindForActivation(State.Activation)} · Tier {State.Tier}";

    /// <summary>The skill's own cost on one line, graduating toward the next band's.
    /// Empty when the cost has no label.</summary>
    public string CostSummary
    {
        get
        {
            int? cost = State.ResourceCost;
            string now = SkillResourceCost.Label(cost, State.ResourceKind);
            if (now.Length == 0) return "";

            int? next = State.NextResourceCost;
            // The arrow part appears only when a next cost exists and differs. With both costs at
            // 5, the result is just "Cost: " plus the current label.
            string after = next is not null && next != cost
                ? SkillResourceCost.Label(next, State.ResourceKind)
                : "";
            return "Cost: " + now + (after.Length > 0 ? " -> " + after : "");
        }
    }

    public string ProgressionPreview { get; }

    public IReadOnlyList<HirelingBandView> Bands { get; }
}
