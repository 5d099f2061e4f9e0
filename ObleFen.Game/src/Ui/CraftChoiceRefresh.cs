using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

// One reagent amount on a craft line: what the player has against what is needed. Catalog carries the
// item's display data.
public sealed record CraftAmount(string Item, string Tier, int Have, int Need)
{
    /// <summary>
    /// A Need of zero is met for any non-negative Have.
    /// </summary>
    public bool Met => Have >= Need;
    public ItemCatalogData Catalog { get; init; } = ItemCatalogData.Empty;
}

// Tracks whether the craft window's resource snapshot is fresh: Show requests one, Invalidate marks it
// outdated and requests again, TakeRequest resends after RetryDelay without a snapshot, and Close marks an
// in-flight request Stale.
internal sealed class CraftChoiceRefresh
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private System.TimeProvider _time;

    private readonly WindowRefreshRequest _request;
    private CraftChoiceRefreshState _state = CraftChoiceRefreshState.None;
    private long _started;

    public CraftChoiceRefresh(System.TimeProvider time) { _time = time; _request = new WindowRefreshRequest(); }

    public bool Awaiting => _state is CraftChoiceRefreshState.Awaiting or CraftChoiceRefreshState.Retrying;
    public bool Retrying => _state == CraftChoiceRefreshState.Retrying;

    // The first open requests a snapshot; later opens invalidate and request again.
    public void Show()
    {
        // A first open only queues a request and stays None, so no retry timer runs until
        // Invalidate or a later open.
        if (_state != CraftChoiceRefreshState.None) { Invalidate(); return; }
        _request.Request();
    }

    public void Close()
    {
        // A Current snapshot stays Current on close; only a pending request turns Stale.
        if (Awaiting) _state = CraftChoiceRefreshState.Stale;
    }

    /// <summary>
    /// Any snapshot, even one arriving after close, makes the view Current.
    /// </summary>
    public void AcceptSnapshot() => _state = CraftChoiceRefreshState.Current;

    // Mark the view as awaiting a new snapshot and queue a request for it.
    public void Invalidate()
    {
        _state = CraftChoiceRefreshState.Awaiting;
        _started = _time.GetTimestamp();
        _request.Request();
    }

    // While open, resend once RetryDelay has passed without a snapshot; returns whether a request is due.
    public bool TakeRequest(bool open)
    {
        // Retries happen only while open; a Stale request waits for the next Show, which
        // invalidates.
        if (open && Awaiting && _time.GetElapsedTime(_started) >= RetryDelay)
        {
            _request.Request();
            // The timer restarts, so a missing snapshot is re-requested every 5 s, e.g. at 5 s and
            // 10 s.
            _started = _time.GetTimestamp();
            _state = CraftChoiceRefreshState.Retrying;
        }
        // Called every time, so requests queued by Show or Invalidate are handed out here too.
        return _request.Take(open);
    }
}
