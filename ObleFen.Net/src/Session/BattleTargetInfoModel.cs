/*
 * Builds inspector data for the living combatant at a grid cell. At asks BattleState for the
 * combatant there and for the effects on its slot, and returns null when no living combatant
 * occupies the cell.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>Tile inspector presentation for one hoverable or tap-targeted combatant.</summary>
public sealed class BattleTargetInfoModel
{
    public BattleTargetInfoModel(
        Combatant target,
        IReadOnlyList<BattleEffect>? effects = null)
    {
        Target = target;
        // A null effects argument becomes an empty array, so Effects never returns null.
        Effects = effects ?? Array.Empty<BattleEffect>();
    }

    public Combatant Target { get; }
    public string LevelLabel => Target.LevelLabel;

    public IReadOnlyList<BattleEffect> Effects { get; }

    public static BattleTargetInfoModel? At(BattleState state, int col, int row)
    {
        Combatant? target = state.LivingAt(col, row);
        return target is null
            ? null
            : new BattleTargetInfoModel(
                target,
                state.EffectsAt(target.Slot));
    }
}
