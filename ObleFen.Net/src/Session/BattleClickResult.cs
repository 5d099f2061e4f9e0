namespace ObleFen.Net.Session;

/// <summary>
/// One screen click sent to an open battle: the message to write, plus whether it
/// completes the battle's end-of-battle protocol (respond No — auto-tally fed a No —
/// then continue) rather than being a normal mid-battle action.
/// </summary>
public readonly record struct BattleClickResult(OutgoingMessage Message, bool EndsTurn);
