namespace ObleFen.Game.Ui;

using ObleFen.Net.Session;

/// <summary>
/// The hit or miss notification presented for one resolved physical swing.
/// </summary>
/// <param name="Text">The damage amount or the restrained miss label.</param>
/// <param name="Lands">Whether the visible mob gives physical reaction.</param>
/// <param name="X">The horizontal watched cell.</param>
/// <param name="Y">The vertical watched cell.</param>
public readonly record struct BattleAttackCue(string Text, bool Lands, int X, int Y)
{
    /// <summary>The miss label.</summary>
    public const string MissText = "Miss!";

    /// <summary>Projects one watched swing into its own originating cell.</summary>
    /// <param name="hit">The resolved physical feedback.</param>
    public static BattleAttackCue For(ResolvedBattleHit hit)
    {
        // Any outcome other than Miss counts as landing and shows AttackAmount. A miss keeps the
        // same cell but uses MissText with Lands false, so ReactionTicks returns 0 for it.
        return hit.Outcome == BattleHitOutcome.Miss
            ? new BattleAttackCue(MissText, false, hit.X, hit.Y)
            : new BattleAttackCue(hit.AttackAmount, true, hit.X, hit.Y);
    }

    /// <summary>The watched mob's independent reaction duration.</summary>
    /// <param name="landed">The already matched landed damage.</param>
    public int ReactionTicks(int landed) => Lands ? landed : 0;
}
