namespace ObleFen.Game.Ui;

/// <summary>
/// The battle scene's terrain-range display, as a pure question over three facts — whether move mode
/// is on, whether the owner has armed a skill, whether the active character has already acted. No IO and no
/// UI dependency, so the three-state decision is pinned without a graphics context.
/// </summary>
/// <param name="MoveMode">Move mode is on.</param>
/// <param name="Armed">The owner has selected a skill (move range hidden).</param>
/// <param name="AlreadyActed">The active character has already acted this turn.</param>
public readonly record struct BattleTargeting(bool MoveMode, bool Armed, bool AlreadyActed)
{
    /// <summary>
    /// True while move mode is on and the turn is still live — the movement range. An already-acted
    /// character has no movement left to preview.
    /// </summary>
    public bool ShowMoveRange => MoveMode && !Armed && !AlreadyActed;

    /// <summary>True when neither move mode nor a skill is on, so the overlay previews the basic attack.</summary>
    public bool ShowAttackRange => !MoveMode && !Armed;

    /// <summary>True while an armed skill owns the scene's range highlight.</summary>
    public bool ShowSkillRange => Armed;
}
