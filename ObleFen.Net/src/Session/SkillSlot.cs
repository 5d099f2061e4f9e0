/*
 * SkillDef holds a skill's fixed definition. SkillSlot pairs it with unlock state and optional use
 * details, deriving the macro tier from the micro level.
 */
using System.Collections.Generic;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public sealed record SkillDef(
    int Slot,
    string Name,
    int UnlockLevel,
    SkillKind Kind,
    string Emblem,
    IReadOnlyList<string> TierBehaviors,
    bool RequiresEnemy);

public sealed record SkillSlot(SkillDef Def, bool Unlocked, int? MicroLevel = null,
                               SkillTargeting? Targeting = null,
                               bool ActiveUse = false, int? SpCost = null,
                               string? ResourceKind = null)
{
    /// <summary>
    /// With no micro level the tier stays null. Otherwise HirelingSkills.MacroTierOf maps it.
    /// </summary>
    public int? MacroTier => MicroLevel is { } level ? HirelingSkills.MacroTierOf(level) : null;
}
