namespace ObleFen.Net.Session;

// A window's open state and the last snapshot pushed to it. TakeOpened reports a fresh open once.
// Close hides without forgetting the snapshot.
public class ServerWindowState<T> : IWindowVisibility where T : class
{
    public T? Snapshot { get; protected set; }
    public bool Open { get; private set; }

    protected PendingReply Reply { get; } = new();
    public virtual bool Pending => Reply.Pending;

    private bool _opened;
    private bool _closed;
    private bool _snapshotPushed;

    public void Show()
    {
        // Opening is only flagged on a closed-to-open change, so repeated Show or Push calls on an
        // open window report it once.
        if (!Open) _opened = true;
        Open = true;
    }

    public virtual void Close() => Hide();

    private void Hide()
    {
        if (Open) _closed = true;
        Open = false;
    }

    public bool TakeOpened() { var v = _opened; _opened = false; return v; }
    public bool TakeClosed() { var v = _closed; _closed = false; return v; }
    public bool TakeSnapshotPush() { var v = _snapshotPushed; _snapshotPushed = false; return v; }

    protected internal void Push(T snapshot)
    {
        Snapshot = snapshot;
        // A push into an already open window flags the snapshot but not a fresh open.
        _snapshotPushed = true;
        Show();
    }

    protected internal void ClearSnapshot()
    {
        // Drops the snapshot and hides, flagging a close only if the window was open.
        Snapshot = default;
        Hide();
    }
}
