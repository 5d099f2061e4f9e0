using System;
using System.Collections.Generic;
using System.Linq;

namespace ObleFen.Net.Session;

/// <summary>
/// One skill button. <see cref="Enabled"/> marks the rows the client can
/// activate directly.
/// </summary>
public sealed record BattleSkillOption(
    string Name,
    string Emblem,
    int? Tier,
    SkillKind Kind,
    bool Unlocked,
    ObleFen.Net.Wire.SkillTargeting? Targeting = null,
    // Whether the skill needs a living enemy on the field to be usable.
    bool? RequiresEnemy = null)
{
    /// <summary>Whether the button can be pressed; by default an unlocked active skill.</summary>
    public bool Enabled { get; init; } = Unlocked && Kind == SkillKind.Active;

    /// <summary>Remaining cooldown; 0 when the skill is ready.</summary>
    public int Cooldown { get; init; }

    /// <summary>True when a passive skill has an active use and fires like an
    /// active button.</summary>
    public bool ActiveUse { get; init; }

    /// <summary>The skill's cost, paid from <see cref="ResourceKind"/>.
    /// Null gates nothing.</summary>
    public int? SpCost { get; init; }

    /// <summary>The pool <see cref="SpCost"/> draws from.</summary>
    public string? ResourceKind { get; init; }

    /// <summary>True when the actor's current sp is below <see cref="SpCost"/> —
    /// stamped onto the actor's menu row by <see cref="BattleMenu"/>.</summary>
    public bool Unaffordable { get; init; }

    /// <summary><see cref="SpCost"/> with its pool word, as built by
    /// <see cref="SkillResourceCost.Label"/>.</summary>
    public string CostLabel => SkillResourceCost.Label(SpCost, ResourceKind);

    /// <summary>The skill popup's line under the name: "Locked", "Passive",
    /// "Not enough …", "Cooldown n", "Active" with its tier when known, or
    /// "No enemies".</summary>
    public string Subtitle => !Unlocked
        ? "Locked"
        : Kind != SkillKind.Active && !ActiveUse ? "Passive"
        : Unaffordable ? "Not enough " + ResourceKind
        : Cooldown > 0 ? $"Cooldown {Cooldown}"
        : Enabled ? "Active" + (Tier is { } n ? $"  Tier {n}" : "")
        : "No enemies";
}

/// <summary>One consumable button: its stock slot, name, tier and count.</summary>
public sealed record BattleItemOption(int Slot, string Name, string Tier, int Count)
{
    /// <summary>The item's catalog metadata; <see cref="Wire.ItemCatalogData.Empty"/>
    /// when none is known.</summary>
    public Wire.ItemCatalogData Catalog { get; init; } = Wire.ItemCatalogData.Empty;

    /// <summary>Its effect when used; an empty effect by default.</summary>
    public Wire.ConsumableEffect Effect { get; init; } = new("", 0, 0, 0);
}

/// <summary>
/// The battle action menu and its picking rules: which rows are buttons,
/// Flee vs Exit, and which skills the acting hireling can use right now.
/// </summary>
public sealed class BattleMenu
{
    public BattleMenu(
        BattleFlow flow,
        IReadOnlyList<Wire.Hireling> party,
        IReadOnlyList<HeldConsumable> consumables)
    {
        Available = flow.CanChooseLocalAction;
        HasLivingEnemy = flow.State.HasLivingEnemy(flow.UserName);
        // The bottom-left button's reading follows the battlefield: "Flee" while
        // there is a living enemy to leave, "Exit" once none is left.
        _leaveCommand = HasLivingEnemy
            ? ("Flee", "ui.icon.battle.flee")
            : ("Exit", "ui.icon.battle.exit");
        // Actor is null whenever Available is false, which leaves Skills empty.
        Actor = Available ? flow.State.Active : null;
        // Order matters, and each gate only ever clears Enabled and never sets it back.
        // IllusionState runs first: its Swap sets RequiresEnemy to false and its cost to 0 before
        // the enemy and cost gates see them. Matching on "Reflect" is unaffected, because only
        // "Illusion" is renamed.
        Skills = Actor is null ? [] : BuildSkills(Actor, party).Select(s => IllusionState(s, Actor))
            // Reflect's active use is gated by the hireling's own cooldown.
            .Select(s => s.Name != "Reflect" || !s.ActiveUse
                ? s
                : s with
                {
                    Cooldown = Actor.ReflectCooldown,
                    Enabled = s.Enabled && Actor.ReflectCooldown == 0,
                })
            .Select(s => s with { Enabled = s.Enabled && (HasLivingEnemy || s.RequiresEnemy != true) })
            // A skill the hireling can't pay for reads as unaffordable and
            // disabled. An unknown cost (no SpCost) gates nothing.
            .Select(s => s with
            {
                Unaffordable = s.Unlocked && (s.Kind == SkillKind.Active || s.ActiveUse)
                               && s.SpCost is { } cost && Actor.CurSp < cost,
                Enabled = s.Enabled && (s.SpCost is not { } cost2 || Actor.CurSp >= cost2),
            })
            .ToArray();
        // Items are empty while the local player may not act, so CanItem follows Available.
        Items = Available ? BuildItems(consumables) : [];
    }

    /// <summary>True when the local player may pick an action now.</summary>
    public bool Available { get; }

    /// <summary>Any living combatant on the enemy side — what keeps the
    /// bottom-left button at "Flee" rather than "Exit".</summary>
    public bool HasLivingEnemy { get; }

    /// <summary>
    /// Set once in the constructor. It does not follow enemies dying after the menu is built.
    /// </summary>
    readonly (string Label, string Key) _leaveCommand;

    /// <summary>"Flee" while the fight goes on, "Exit" once no enemy is left.</summary>
    public string LeaveLabel => _leaveCommand.Label;

    /// <summary>Icon key for <see cref="LeaveLabel"/>.</summary>
    public string LeaveIconKey => _leaveCommand.Key;

    /// <summary>The combatant whose turn it is. Null when the local player may
    /// not act yet.</summary>
    public Combatant? Actor { get; }

    public IReadOnlyList<BattleSkillOption> Skills { get; }
    public IReadOnlyList<BattleItemOption> Items { get; }

    /// <summary>
    /// Attacking needs both the local turn and a living enemy, while Defend and Flee need only the
    /// turn.
    /// </summary>
    public bool CanAttack => Available && HasLivingEnemy;
    public bool CanSkill => Skills.Any(s => s.Enabled);

    /// <summary>The skill panel opens when a skill can be used, or when one is
    /// held back only by its cost.</summary>
    public bool CanBrowseSkills => CanSkill
                                   || Skills.Any(s => s.Unaffordable && s.Cooldown == 0 && (HasLivingEnemy || s.RequiresEnemy != true));
    /// <summary>
    /// True only when the local player may act and holds at least one consumable with stock.
    /// </summary>
    public bool CanItem => Items.Count > 0;
    public bool CanDefend => Available;

    /// <summary>Flee stays pressable through your own turn — and Exit, once
    /// no enemy is left.</summary>
    public bool CanFlee => Available;

    /// <summary>
    /// The Swap branch keeps an unknown cost as null so it stays ungated, and it applies neither
    /// the illusion cooldown nor an Enabled change.
    /// </summary>
    static BattleSkillOption IllusionState(BattleSkillOption skill, Combatant actor)
    {
        // The name match is exact and case-sensitive.
        if (skill.Name != "Illusion") return skill;
        // An illusion already out: the button becomes "Swap", free and usable
        // without an enemy; tier 3 targets an ally, otherwise yourself.
        if (actor.IllusionSlot > 0)
            return skill with
            {
                Name = "Swap",
                SpCost = skill.SpCost is null ? null : 0,
                RequiresEnemy = false,
                Targeting = (skill.Tier ?? 0) == 3
                    ? new Wire.SkillTargeting("illusion", 0, "ally", true, 0, true, "chebyshev")
                    : new Wire.SkillTargeting("self", 0, "ally", false, 0, false, "chebyshev"),
            };
        // Otherwise the hireling's illusion cooldown gates it.
        return skill with
        {
            Cooldown = actor.IllusionCooldown,
            Enabled = skill.Enabled && actor.IllusionCooldown == 0
        };
    }

    static BattleSkillOption[] BuildSkills(Combatant actor, IReadOnlyList<Wire.Hireling> party)
    {
        // A commander never gets skill rows, so CanSkill is false for it.
        if (BattleSlots.IsCommander(actor)) return [];
        // Names match ignoring case. If the party lists the same name twice, the first entry wins.
        var owned = party.FirstOrDefault(h => string.Equals(h.Name, actor.Name, StringComparison.OrdinalIgnoreCase));
        // The hireling's own skill slots when the party lists it; otherwise
        // the class kit, unlocked by level.
        if (owned is not null)
            return [.. HirelingSkills.SlotsFor(owned).Select(s => new BattleSkillOption(
                s.Def.Name, s.Def.Emblem, s.MacroTier, s.Def.Kind, s.Unlocked,
                s.Targeting, s.Def.RequiresEnemy)
            {
                SpCost = s.SpCost,
                ResourceKind = s.ResourceKind,
                ActiveUse = s.ActiveUse,
                // Unlocked actives, and passives with an active use, are pressable.
                Enabled = s.Unlocked && (s.Def.Kind == SkillKind.Active || s.ActiveUse),
            })];
        // Kit rows carry no tier, cost or targeting, so the cost gate never applies to them.
        // Enabled falls back to unlocked and Active. For example, level 5 against UnlockLevel 5 is
        // unlocked.
        return [.. HirelingSkills.Kit(actor.Class).Select(d =>
            new BattleSkillOption(d.Name, d.Emblem, null, d.Kind, actor.Level >= d.UnlockLevel,
                RequiresEnemy: d.RequiresEnemy))];
    }

    /// <summary>
    /// Entries with a zero or negative count are dropped, so every item row has stock.
    /// </summary>
    static BattleItemOption[] BuildItems(IReadOnlyList<HeldConsumable> consumables) =>
        [.. consumables.Where(c => c.Count > 0)
            .Select(c => new BattleItemOption(c.Slot, c.Name, c.Tier, c.Count)
            {
                Catalog = c.Catalog, Effect = c.Effect,
            })];

    /// <summary>
    /// The living foe at a grid square, as seen by the local player. Delegates
    /// to <see cref="BattleState.LivingAt"/> with the local player's owner tag.
    /// </summary>
    public static Combatant? FoeAt(BattleState state, string localOwner, int col, int row)
        => state.LivingAt(col, row, localOwner);
}
