namespace ObleFen.Net.Session;

internal sealed partial class BattleWalkController
{
    /// <summary>A step was sent and has not settled yet.</summary>
    public bool HasInFlightStep => _step is not null;
}
