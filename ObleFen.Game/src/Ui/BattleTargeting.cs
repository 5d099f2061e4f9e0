namespace ObleFen.Game.Ui;

/// <summary>
/// The Battle hand's terrain-range display, as a pure question over three facts — whether the move brush
/// is lit, whether the owner has armed a skill, whether the active character has already acted. No IO and no
/// UI dependency, so the three-state decision is pinned without a graphics context.
/// </summary>
/// <param name="MoveMode">The move brush is lit.</param>
/// <param name="Armed">The owner has selected a skill (brush off).</param>
/// <param name="AlreadyActed">The active character has already acted this turn.</param>
public readonly record struct BattleTargeting(bool MoveMode, bool Armed, bool AlreadyActed)
{
    /// <summary>
    /// True while the move brush is lit and the turn is still live — the movement range. An already-acted
    /// character has no movement left to preview.
    /// </summary>
    public bool ShowMoveRange => MoveMode && !Armed && !AlreadyActed;

    /// <summary>True when neither the brush nor a skill is lit, so the overlay previews the basic attack.</summary>
    public bool ShowAttackRange => !MoveMode && !Armed;

    /// <summary>True while an armed skill owns the hand's range highlight.</summary>
    public bool ShowSkillRange => Armed;
}
