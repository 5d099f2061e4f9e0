using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>Another player on the map. A `with` copy shares PendingSteps, the server steps the
/// animator still has to play.</summary>
public sealed record WorldPeer(string Name, string Body, string Head, int X, int Y, char Dir)
{
    /// <summary>A server step has already moved this peer, so a re-broadcast avatar must not snap it.</summary>
    public bool HasAppliedStep { get; init; }
    public Queue<MoveStep> PendingSteps { get; } = new();
}
