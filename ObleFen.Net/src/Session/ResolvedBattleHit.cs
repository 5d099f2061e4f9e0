/*
 * Holds one resolved battle number and where and how to draw it. AttackAmount defaults to Amount,
 * and X and Y default to the target's position, or 0 with no target, until a copy overrides them.
 */
using System.Collections.Generic;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public sealed record ResolvedBattleHit(
    int Slot,
    Combatant? Target,
    string Amount,
    int Code,
    IReadOnlyList<string> Statuses,
    DamageType DamageType,
    BattleHitOutcome Outcome,
    BattleResourceKind Resource,
    string ResourceLabel)
{
    public string AttackAmount { get; init; } = Amount;

    /// <summary>Whether the renderer should animate the attacker before drawing the number.</summary>
    public bool AnimateAttack { get; init; }

    public bool HasNumber => Outcome != BattleHitOutcome.None;
    /// <summary>
    /// Computed again on each read from Code and DamageType.
    /// </summary>
    public int Rgb => BattleNumberPalette.Rgb(Code, DamageType);
    public int X { get; init; } = Target?.X ?? 0;
    public int Y { get; init; } = Target?.Y ?? 0;
}
