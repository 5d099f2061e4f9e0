namespace ObleFen.Net.Session;

internal enum BattlePlaybackDisposition
{
    Apply,
    Animate,
    Supersede,
}

/// <summary>Per-session battle ordering; batch revisions identify an admitted atomic batch.</summary>
internal sealed class BattlePlaybackTimeline
{
    /// <summary>
    /// -1 means nothing received, applied or snapshotted yet; all three compare against revisions
    /// starting at 0.
    /// </summary>
    public long ReceivedTurn { get; private set; } = -1;
    public long AppliedState { get; private set; } = -1;
    public long SnapshotRevision { get; private set; } = -1;
    private bool _snapshotApplied;
    private bool _retainSnapshotAnimations;

    /// <summary>Record a turn-addressed frame; higher revisions supersede it.</summary>
    public void ReceiveTurn(long revision) => ReceivedTurn = Math.Max(ReceivedTurn, revision);

    /// <summary>Record a successful state; recovery proves its finite animation tail.</summary>
    public void ReceiveSnapshot(long revision, bool recovery)
    {
        // A newer snapshot is unapplied; an ordinary one keeps its animation tail, a recovery one
        // does not.
        if (revision > SnapshotRevision)
        {
            SnapshotRevision = revision;
            _snapshotApplied = false;
            _retainSnapshotAnimations = !recovery;
        }
        else if (revision == SnapshotRevision && recovery)
        {
            // A recovery at the same revision drops the tail an ordinary snapshot kept.
            _retainSnapshotAnimations = false;
        }
    }

    /// <summary>Only an ordinary successful snapshot bounds its retained playback tail.</summary>
    public bool CanPresentSnapshotPlayback(long revision) =>
        revision >= 0 && revision == SnapshotRevision && _retainSnapshotAnimations;

    /// <summary>The visible snapshot has a finite tail; future batches still are not evaluated.</summary>
    public bool CanBindAnimation(long revision) => CanPresentSnapshotPlayback(revision) && revision >= AppliedState;

    /// <summary>Whether a retained batch may replace the newer finite application already received.</summary>
    public bool CanAdmitBatch(long revision) => revision < 0 || revision >= ReceivedTurn &&
        (revision > SnapshotRevision || CanPresentSnapshotPlayback(revision));

    /// <summary>Received visible-tail playback waits for mid-turn recovery to finish applying.</summary>
    public bool ShouldPrecedePlayback(long revision) => revision < ReceivedTurn &&
        revision >= AppliedState && revision >= SnapshotRevision;

    /// <summary>Apply one snapshot, releasing the same-revision differences it supersedes.</summary>
    public bool TryApplySnapshot(long revision, out bool superseded)
    {
        // Older than the applied state or the snapshot is superseded. A repeat of the applied
        // snapshot returns false with superseded false.
        superseded = revision < AppliedState || revision < SnapshotRevision;
        if (superseded || (_snapshotApplied && revision == SnapshotRevision))
        {
            return false;
        }
        AppliedState = revision;
        _snapshotApplied = true;
        return true;
    }

    /// <summary>Animations keep their batch revision; identified states are monotonic.</summary>
    public BattlePlaybackDisposition Advance(BattleOp op, long batchRevision)
    {
        var disposition = DispositionFor(op, batchRevision);
        // Nxt carries its own revision; other frames use their batch's. Negative revisions never
        // move AppliedState.
        var stateRevision = op is BattleOp.Nxt nxt ? nxt.Revision : batchRevision;
        if (disposition == BattlePlaybackDisposition.Apply && stateRevision >= 0)
        {
            AppliedState = stateRevision;
        }
        return disposition;
    }

    public BattlePlaybackDisposition DispositionFor(BattleOp op, long batchRevision)
    {
        // A Nxt without a revision is dropped once any snapshot exists.
        if (op is BattleOp.Nxt { Revision: < 0 } && SnapshotRevision >= 0)
        {
            return BattlePlaybackDisposition.Supersede;
        }
        // The current snapshot's trailing effects still apply unless a later state was applied.
        if (op is BattleOp.Effects or BattleOp.InvalidEffects or BattleOp.Trails or BattleOp.InvalidTrails &&
            batchRevision >= 0 && batchRevision == SnapshotRevision && batchRevision >= AppliedState)
        {
            return BattlePlaybackDisposition.Apply;
        }
        // Frames at or below the snapshot only animate, and only listed kinds on a bindable tail;
        // the rest are superseded.
        if (batchRevision >= 0 && (batchRevision < SnapshotRevision ||
            ((_snapshotApplied || !_retainSnapshotAnimations) && batchRevision <= SnapshotRevision)))
        {
            return CanBindAnimation(batchRevision) && op is BattleOp.Act or BattleOp.Move or BattleOp.Dmg
                or BattleOp.Mgc or BattleOp.Ded or BattleOp.Upd
                ? BattlePlaybackDisposition.Animate : BattlePlaybackDisposition.Supersede;
        }
        var stateRevision = op is BattleOp.Nxt nxt ? nxt.Revision : batchRevision;
        // Unversioned frames always apply; versioned ones apply unless older than the applied
        // state.
        return stateRevision < 0 ? BattlePlaybackDisposition.Apply
            : stateRevision >= AppliedState ? BattlePlaybackDisposition.Apply
            : BattlePlaybackDisposition.Supersede;
    }
}
