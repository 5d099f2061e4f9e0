/*
 * Turns one decoded battle operation and the current battle state into a record of who acted,
 * which combatant was clicked for a Mgc, and one resolved hit per affected slot. Resolve picks the
 * actor slot first, then builds every hit through ResolveHit. The damage and skill paths adjust
 * that common hit afterwards with record copies. Dmg, FloatNumber and Mgc with a Reached list
 * produce hits; any other operation produces none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public sealed record ResolvedBattleEvent(
    BattleOp Operation,
    Combatant? Actor,
    int ActorSlot,
    string ActorName,
    Combatant? ClickedTarget,
    IReadOnlyList<ResolvedBattleHit> Targets)
{
    /// <summary>
    /// Leaves out hits whose outcome is None and hits whose slot held no combatant.
    /// </summary>
    public IEnumerable<ResolvedBattleHit> UnanimatedNumbers =>
        Targets.Where(hit => hit.HasNumber && hit.Target is not null);

    public static ResolvedBattleEvent Resolve(BattleOp op, BattleState state)
    {
        var actorSlot = ActorSlotFor(op, state);
        // Only a Mgc falls back to the active combatant when its caster slot is empty; other
        // operations get a null actor there.
        var actor = state.At(actorSlot) ?? (op is BattleOp.Mgc ? state.Active : null);
        var clicked = op is BattleOp.Mgc mgc ? state.LivingAt(mgc.CellX, mgc.CellY) : null;
        var targets = op switch
        {
            BattleOp.Dmg damage => new[] { ResolveDamageHit(state, damage) },
            BattleOp.FloatNumber number => new[] { ResolveHit(state, number.Slot, number.Amount, number.Code, [], number.DamageType, NumberOutcome(number.Amount)) },
            BattleOp.Mgc magic when magic.Reached is { } reached => reached
                .Select(hit => ResolveSkillHit(state, magic, hit))
                .ToArray(),
            _ => [],
        };
        // The display name falls back from the actor to the active combatant, then to "Someone".
        return new ResolvedBattleEvent(
            op,
            actor,
            actorSlot,
            actor?.Name ?? state.Active?.Name ?? "Someone",
            clicked,
            targets);
    }

    /// <summary>
    /// A Dmg actor is found by the pixel position it came from, giving slot 0 when nothing stands
    /// there.
    /// </summary>
    internal static int ActorSlotFor(BattleOp op, BattleState state) => op switch
    {
        BattleOp.Dmg damage => state.AtPixels(damage.FromX, damage.FromY)?.Slot ?? 0,
        BattleOp.Mgc magic => state.CasterSlotOf(magic),
        _ => state.ActiveSlot,
    };

    private static ResolvedBattleHit ResolveDamageHit(BattleState state, BattleOp.Dmg damage)
    {
        // A positive TargetSlot wins over Slot, and invariant formatting keeps 1234 as "1234"
        // whatever the current culture.
        var hit = ResolveHit(
            state,
            damage.TargetSlot > 0 ? damage.TargetSlot : damage.Slot,
            damage.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            0, [], damage.DamageType,
            damage.Miss ? BattleHitOutcome.Miss : BattleHitOutcome.Hit);
        if (hit.Target is not null)
        {
            return hit;
        }

        // With no combatant in the slot, the number is drawn at the damage destination instead of
        // the default 0,0.
        return hit with { X = damage.ToX, Y = damage.ToY };
    }

    private static ResolvedBattleHit ResolveSkillHit(
        BattleState state,
        BattleOp.Mgc magic,
        SkillImpact hit)
    {
        var resolved = ResolveHit(
            state,
            hit.Slot,
            hit.Amount,
            hit.Code,
            hit.Statuses,
            hit.DamageType,
            NumberOutcome(hit.Amount));
        // Only non-Thorns hits with code 0 and an integer amount animate the attacker; "+15" gives
        // AttackAmount "15" while Amount stays "+15", and "Miss" leaves the hit unchanged.
        return magic.Anim != "Thorns" &&
               hit.Code == 0 &&
               int.TryParse(hit.Amount, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? resolved with { AnimateAttack = true, AttackAmount = parsed.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            : resolved;
    }

    /// <summary>
    /// An empty amount draws no number, "miss" in any casing counts as a Miss, and any other text
    /// counts as a Hit.
    /// </summary>
    private static BattleHitOutcome NumberOutcome(string amount) =>
        amount.Length == 0 ? BattleHitOutcome.None :
        amount.Equals("Miss", StringComparison.OrdinalIgnoreCase) ? BattleHitOutcome.Miss : BattleHitOutcome.Hit;

    private static ResolvedBattleHit ResolveHit(
        BattleState state,
        int slot,
        string amount,
        int code,
        IReadOnlyList<string> statuses,
        DamageType damageType,
        BattleHitOutcome outcome)
    {
        var target = state.At(slot);
        var resource = BattleNumberPalette.Resource(code);
        // A class-resource label comes from the target's class, falling back to "SP" with no
        // target; other kinds get no label.
        var label = resource switch
        {
            BattleResourceKind.Health => "HP",
            BattleResourceKind.ClassResource when target is not null =>
                HirelingResourceInfo.ForClass(target.Class).Label,
            BattleResourceKind.ClassResource => "SP",
            _ => "",
        };
        return new ResolvedBattleHit(slot, target, amount, code, statuses, damageType, outcome, resource, label);
    }
}
