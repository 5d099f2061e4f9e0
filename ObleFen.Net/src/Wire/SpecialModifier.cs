namespace ObleFen.Net.Wire;

/// <summary>
/// Closed set of wire-chosen equipment and item-use modifier kinds.
/// </summary>
public sealed record SpecialModifier(string Kind, int Amount)
{
    /// <summary>
    /// Kind is a plain string, so values outside these constants are still accepted by this record.
    /// </summary>
    public const string MoveSpeed = "move_speed";
    public const string AttackRange = "attack_range";
    public const string SkillCost = "skill_cost";
    public const string LastStand = "last_stand";
    public const string Vampiric = "vampiric";
    public const string Thorns = "thorns";
    public const string Opportunist = "opportunist";
    public const string PartyKillXpPercent = "party_kill_xp_percent";
}
