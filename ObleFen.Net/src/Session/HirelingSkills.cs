/*
 * Maps a hireling's class and server skill state to skill definitions and HUD slot cards. A
 * static, case-insensitive table holds four skills for each of three classes, and each skill's
 * unlock level is fixed by its slot. An emblem table is derived from those skills plus four extra
 * names. SlotsFor prefers the server-sent skill list and rebuilds each definition from it, falling
 * back to the static kit only when that list is null. Unknown classes yield an empty kit.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public static class HirelingSkills
{
    public const int SlotsPerKit = 4;

    /// <summary>
    /// Unlock level indexed by slot: slot 0 unlocks at level 1 and slot 3 at level 20. Skill reads
    /// this with its slot number, so kit slots must stay within 0..3.
    /// </summary>
    private static readonly int[] Unlocks = [1, 5, 10, 20];

    private static readonly Dictionary<string, IReadOnlyList<SkillDef>> Kits = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Squire"] =
        [
            Skill(0, "Bandage", SkillKind.Active, "skill.bandage", false, "Self-heal (small)", "Heal an ally", "Heal an area"),
            Skill(1, "Brace", SkillKind.Active, "skill.brace", false, "+Defense (self, 1 turn)", "Brace + retaliate", "Brace an ally"),
            Skill(2, "Lunge", SkillKind.Active, "skill.lunge", true, "Strong single hit", "Hit + interrupt", "Cleave (adjacent)"),
            Skill(3, "Rally", SkillKind.Active, "skill.rally", false, "+Attack (self)", "Rally + cleanse 1 debuff", "Party rally"),
        ],
        ["Priest"] =
        [
            Skill(0, "Holy Bolt", SkillKind.Active, "skill.holy_bolt", true, "Weak magic damage", "+ Weaken", "+ Stun"),
            Skill(1, "Heal", SkillKind.Active, "skill.heal", false, "Big heal", "Area", "Whole party (any tile)"),
            Skill(2, "Smite", SkillKind.Active, "skill.smite", true, "Holy damage", "+ vs undead/demon", "Area"),
            Skill(3, "Sanctity Aura", SkillKind.Aura, "skill.sanctity", false, "Regen/resist (self+adjacent)", "+ Resist vs undead/demon", "Whole party"),
        ],
        ["Knight"] =
        [
            Skill(0, "Shield Bash", SkillKind.Active, "skill.shield_bash", true, "Damage + stun chance", "Guaranteed stun", "+ Adjacent"),
            Skill(1, "Taunt", SkillKind.Active, "skill.taunt", true, "Force focus", "+ Reduce damage taken", "Area + guard party"),
            Skill(2, "Cleave", SkillKind.Active, "skill.cleave", true, "2 targets", "3 targets", "All in front + bleed"),
            Skill(3, "Aegis Aura", SkillKind.Aura, "skill.aegis", false, "+Def (self+adjacent)", "+ Resist", "Whole party"),
        ],
    };

    /// <summary>
    /// Built once from every kit skill, keeping the first entry for each name, plus four names that
    /// are in no kit. ToDictionary throws on a duplicate key, so an appended name must not match a
    /// kit skill name, ignoring case, or the type fails to initialize.
    /// </summary>
    private static readonly Dictionary<string, string> Emblems = Kits.Values
        .SelectMany(kit => kit)
        .DistinctBy(skill => skill.Name, StringComparer.OrdinalIgnoreCase)
        .Select(skill => KeyValuePair.Create(skill.Name, skill.Emblem))
        .Append(KeyValuePair.Create("Thrown Dagger", "skill.thrown_dagger"))
        .Append(KeyValuePair.Create("Reflect", "skill.reflect"))
        .Append(KeyValuePair.Create("Isolation", "skill.isolation"))
        .Append(KeyValuePair.Create("Illusion", "skill.illusion"))
        .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Names missing from the emblem table get the generic skills icon.
    /// </summary>
    public static string EmblemFor(string name) =>
        Emblems.GetValueOrDefault(name) ?? "ui.icon.skills";

    public static IReadOnlyList<SkillDef> Kit(string className) =>
        Kits.TryGetValue(className, out var kit) ? kit : [];

    /// <summary>
    /// Filters by the static unlock table; for example, a Squire at level 5 keeps Bandage (unlocks
    /// at 1) and Brace (unlocks at 5).
    /// </summary>
    public static IReadOnlyList<SkillDef> UnlockedKit(string className, int level) =>
        Kit(className).Where(d => level >= d.UnlockLevel).ToArray();

    /// <summary>Resolve the typed skill surface into the current HUD cards.</summary>
    public static IReadOnlyList<SkillSlot> SlotsFor(Hireling h)
    {
        // Without server skill state, the static kit is used instead: unlocked is decided by the
        // hireling's level alone, and there is no targeting, use or cost data.
        if (h.Skills is null)
        {
            return Kit(h.Class).Select(d => new SkillSlot(d, h.Level >= d.UnlockLevel)).ToArray();
        }

        // Server states are ordered by slot, so cards follow slot order whatever order they
        // arrived in.
        return h.Skills
            .OrderBy(static s => s.Slot)
            .Select(s =>
            {
                var d = DefinitionFor(h.Class, s);
                // A level is shown only for an unlocked skill with a positive level; otherwise the
                // card gets null.
                var level = s.Unlocked && s.Level > 0 ? s.Level : (int?)null;
                return new SkillSlot(d, s.Unlocked, level, s.Targeting, s.ActiveUse, s.ResourceCost, s.ResourceKind);
            })
            .ToArray();
    }

    /// <summary>
    /// Exact, case-sensitive match; any other string, including different casing, maps to Passive.
    /// </summary>
    internal static SkillKind KindForActivation(string activation) => activation switch
    {
        "active" => SkillKind.Active,
        "aura" => SkillKind.Aura,
        _ => SkillKind.Passive,
    };

    /// <summary>Cumulative macro tier (1..3) implied by a micro-step count.</summary>
    public static int MacroTierOf(int microLevel) =>
        microLevel <= 3 ? 1 : microLevel <= 7 ? 2 : 3;

    /// <summary>
    /// Builds the definition from server state, taking the unlock level, kind and band texts from
    /// it rather than from the static table. A null band list gives no tier texts.
    /// </summary>
    private static SkillDef DefinitionFor(string className, HirelingSkillState state)
    {
        // Uses the server's targeting block when present: an enemy is required only if a target is
        // required and its allegiance is Foe. Otherwise it takes the flag from the static kit
        // entry with the same name, and is false if the class or name is unknown.
        var requiresEnemy = state.Targeting is not null
            ? state.Targeting.RequiresTarget && state.Targeting.TargetAllegiance == SkillAllegiance.Foe
            : Kit(className).FirstOrDefault(d => string.Equals(d.Name, state.Name, StringComparison.OrdinalIgnoreCase))?.RequiresEnemy == true;
        return new SkillDef(
            state.Slot,
            state.Name,
            state.UnlockLevel,
            KindForActivation(state.Activation),
            EmblemFor(state.Name),
            (state.Bands ?? []).Select(static b => b.Description).ToArray(),
            requiresEnemy);
    }

    /// <summary>
    /// Static kit helper: the unlock level comes from the slot, and the three texts become the tier
    /// descriptions in order.
    /// </summary>
    private static SkillDef Skill(
        int slot,
        string name,
        SkillKind kind,
        string emblem,
        bool requiresEnemy,
        string tier1,
        string tier2,
        string tier3) =>
        new(slot, name, Unlocks[slot], kind, emblem, [tier1, tier2, tier3], requiresEnemy);
}
