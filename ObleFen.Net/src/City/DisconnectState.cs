namespace ObleFen.Net.City;

/// <summary>
/// Connection loss and recovery for one session. A failure records its reason, which blocks input
/// until a new connection starts; a reconnect runs from BeginReconnect until the world is restored
/// (Recovered) or the player must sign in again (ReturnToLogin). The disconnect screen consumes
/// that outcome when it leaves.
/// </summary>
public sealed class DisconnectState
{
    /// <summary>Why the connection was lost; null while connected or before any connection.</summary>
    public string? Reason { get; private set; }
    public bool Reconnecting { get; private set; }
    public bool ReturnToLogin { get; private set; }
    public bool Recovered { get; private set; }
    public bool BlocksInput => Reason != null || Reconnecting;

    public void OnConnectionStarted() => Reason = null;

    /// <summary>A failure also ends a reconnect attempt, so the player can try again.</summary>
    public void OnConnectionFailed(string reason)
    {
        Reason = reason;
        Reconnecting = false;
    }

    public void BeginReconnect()
    {
        Reconnecting = true;
        Recovered = false;
        ReturnToLogin = false;
    }

    public void OnWorldRestored()
    {
        Reconnecting = false;
        Recovered = true;
    }

    public void ShowLogin()
    {
        Reconnecting = false;
        ReturnToLogin = true;
    }

    public void OnOutcomeConsumed()
    {
        Recovered = false;
        ReturnToLogin = false;
    }
}
