namespace ObleFen.Net.Session;

/// <summary>Immutable projection from one wire frame to the action it resolves.</summary>
public readonly record struct BattlePlaybackResult(
    BattleOp Operation,
    bool CompletesLocalAction = false,
    bool PreservesActionChoice = false,
    bool ContinuesMove = false)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it stays null unless a producer sets it.
    /// </summary>
    public ResolvedBattleEvent? Resolved { get; init; }
}
