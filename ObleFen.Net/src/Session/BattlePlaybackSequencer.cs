/*
 * Orders incoming battle wire frames into one playback queue, tagging each with the batch revision
 * it belongs to. Once identified replies are expected, state-bearing frames wait in a buffer until
 * a Nxt or a reply closes the batch. Flush then queues them under that revision, or drops them
 * when the timeline will not admit the batch. Presentation-only frames always pass through, and in
 * legacy mode every frame is queued directly with revision -1. TryAdvance dequeues one frame at a
 * time, asks the shared BattlePlaybackTimeline whether to apply, animate or supersede it, and
 * tracks the actor slot a cursor pairs with.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>
/// Buffers one identified batch across revisions and gates play on its state frame.
/// This is the one shared playback resource; clients differ only in how they advance it.
/// </summary>
internal sealed class BattlePlaybackSequencer
{
    /// <summary>
    /// How long a buffered batch may wait for its closing frame before PollIncompleteBatchTimeout
    /// reports it.
    /// </summary>
    private static readonly TimeSpan IncompleteBatchTimeout = TimeSpan.FromSeconds(5);
    private System.TimeProvider _clock;
    /// <summary>
    /// Ready frames with their batch revision; -1 means no batch, so the timeline applies the frame
    /// unless it is a Nxt whose own revision it rejects.
    /// </summary>
    private readonly Queue<(BattleOp Op, long Revision)> _pending = new();
    /// <summary>
    /// State frames held in identified mode until a flush gives them a revision or drops them.
    /// </summary>
    private readonly List<BattleOp> _unversionedPlayback = new();
    private readonly BattlePlaybackTimeline _timeline = new();
    private BattleAnimationContext? _animationContext;
    private bool _identifiedReplies;
    /// <summary>
    /// Timestamp of the first frame put into an empty buffer; the timeout counts from here and
    /// restarts from each firing.
    /// </summary>
    private long _bufferedAt;
    private bool _recoveringBatch;
    /// <summary>
    /// Revision given to effects and trails frames that arrive unbuffered after their batch was
    /// flushed; -1 until a reply or a revisioned flush sets it.
    /// </summary>
    private long _trailingEffectsRevision = -1;

    public BattlePlaybackSequencer(System.TimeProvider clock) => _clock = clock;

    public bool AcceptsLegacyPrompts => !_identifiedReplies;

    /// <summary>Commit to graphical servers that always send revisions, including 0.</summary>
    public void ExpectIdentifiedReplies() => _identifiedReplies = true;

    /// <summary>
    /// Counts buffered frames too, so TryAdvance keeps the cursor slot while a batch is still being
    /// collected.
    /// </summary>
    public bool HasPending => _pending.Count > 0 || _unversionedPlayback.Count > 0;

    public int? CursorSlot { get; private set; }

    /// <summary>Recover a legacy graphical batch when its state reply is absent.</summary>
    /// <returns>True when the buffered batch was just promoted; started tells whether it was new.</returns>
    public bool PollIncompleteBatchTimeout(out bool started)
    {
        started = false;
        // Fires only when something is buffered and five seconds have passed since buffering began
        // or since the last firing.
        if (_unversionedPlayback.Count == 0 || _clock.GetElapsedTime(_bufferedAt) < IncompleteBatchTimeout)
        {
            return false;
        }
        // Restarting the clock makes the poll fire again five seconds later if the buffer is still
        // not flushed; started is true only on the first firing, because Buffer clears
        // _recoveringBatch for each new batch.
        _bufferedAt = _clock.GetTimestamp();
        started = !_recoveringBatch;
        _recoveringBatch = true;
        return true;
    }

    private void Buffer(BattleOp op)
    {
        // The first frame of a new batch starts the timeout and marks the batch as not yet
        // recovered.
        if (_unversionedPlayback.Count == 0)
        {
            _bufferedAt = _clock.GetTimestamp();
            _recoveringBatch = false;
        }
        _unversionedPlayback.Add(op);
    }

    /// <summary>A queued prompt trails a successful turn change on the same actor slot.</summary>
    public bool HasPendingTurnChange(int slot) => _pending.Any(item =>
        item.Op is BattleOp.Nxt n && (n.Revision >= _timeline.ReceivedTurn && n.Slot != slot)
        || item.Op is BattleOp.ActionReply r && (r.Reply.Revision >= _timeline.ReceivedTurn && r.Reply.Slot != slot));

    /// <summary>True when the next queued frame is not itself a prompt and may still play.</summary>
    public bool CanPairCursor
    {
        get
        {
            // An empty queue has nothing to pair, and a prompt frame never pairs.
            if (!_pending.TryPeek(out var next) || next.Op is BattleOp.Act or BattleOp.Nxt or BattleOp.ActionReply)
            {
                return false;
            }
            var disposition = _timeline.DispositionFor(next.Op, next.Revision);
            // A frame pairs unless it would be superseded or is an Upd that would only animate.
            return disposition != BattlePlaybackDisposition.Supersede
                && (disposition != BattlePlaybackDisposition.Animate || next.Op is not BattleOp.Upd);
        }
    }

    /// <summary>The opening frame was sent before the replay snapshot could exist.</summary>
    public void EnqueueOpening(BattleOp op) => _pending.Enqueue((op, -1));

    /// <summary>Receive an unsolicited legacy playback frame or identified batch frame.</summary>
    public void Receive(BattleOp op)
    {
        // In identified mode, a Nxt with a negative revision closes the buffered batch without an
        // identified revision.
        if (_identifiedReplies && op is BattleOp.Nxt { Revision: < 0 })
        {
            // With no turn received yet, the Nxt joins the buffer and the batch is queued
            // unversioned, with loads turned into rosters; otherwise only presentation frames,
            // rosters and trailing effects survive, and the Nxt itself is not queued.
            if (_timeline.ReceivedTurn < 0)
            {
                Buffer(op);
                Flush(-1, true);
                return;
            }
            Flush(null, true);
            return;
        }
        var trailingEffects = op is BattleOp.Effects or BattleOp.InvalidEffects or BattleOp.Trails or BattleOp.InvalidTrails;
        // Once anything is buffered, every later frame joins the buffer so order is kept;
        // otherwise presentation frames and trailing effects skip buffering.
        if (_identifiedReplies && (_unversionedPlayback.Count > 0 || (!IsPresentationOnly(op) && !trailingEffects)))
        {
            Buffer(op);
            if (op is BattleOp.Nxt next)
            {
                Flush(next.Revision);
            }
            return;
        }
        // Trailing effects take the last flushed batch's revision, so the timeline can apply them
        // against that snapshot.
        _pending.Enqueue((op, trailingEffects ? _trailingEffectsRevision : -1));
    }

    /// <summary>Receive an identified batch; the final reply alone commits its unsent batch.</summary>
    public void ReceiveReply(BattleActionReply reply, BattleState state)
    {
        ExpectIdentifiedReplies();
        // Only a non-state reply newer than the current snapshot replaces the animation context
        // that TryAdvance binds animated frames to.
        if (reply.Revision > _timeline.SnapshotRevision && reply.Status != "state")
        {
            _animationContext = new BattleAnimationContext(state);
        }
        // Replies older than the latest received turn leave the buffer alone; a state reply drops
        // buffered state frames, while any other reply flushes them under its revision.
        if (reply.Revision >= _timeline.ReceivedTurn)
        {
            _trailingEffectsRevision = reply.Revision;
            if (reply.Status == "state")
            {
                DiscardBuffered();
            }
            else
            {
                Flush(reply.Revision);
            }
            _timeline.ReceiveTurn(reply.Revision);
        }
        _timeline.ReceiveSnapshot(reply.Revision, reply.Status == "state");
        // A state reply matching the latest snapshot turns queued unversioned legacy state frames
        // into Superseded markers.
        if (reply.Status == "state" && reply.Revision == _timeline.SnapshotRevision)
        {
            SupersedeQueuedLegacyState();
        }
        QueueActionReply(reply);
    }

    private void SupersedeQueuedLegacyState()
    {
        // Rotating exactly Count items visits each entry once and leaves the queue order
        // unchanged.
        for (var count = _pending.Count; count > 0; count--)
        {
            var queued = _pending.Dequeue();
            if (queued.Revision < 0 && queued.Op is not BattleOp.ActionReply && !IsPresentationOnly(queued.Op))
            {
                queued.Op = new BattleOp.Superseded();
            }
            _pending.Enqueue(queued);
        }
    }

    /// <summary>At battle end, only the last loaded batch's audio and state may still run.</summary>
    public void FlushOnEnd() => Flush(-1);

    /// <summary>
    /// With no revision, Flush keeps only presentation frames and drops everything else.
    /// </summary>
    public void DiscardBuffered() => Flush(null);

    private static bool IsPresentationOnly(BattleOp op) =>
        op is BattleOp.Txt or BattleOp.Snd or BattleOp.FloatNumber or BattleOp.Pause or BattleOp.Animation;

    public bool TryApplySnapshot(long revision, out bool superseded)
    {
        var applied = _timeline.TryApplySnapshot(revision, out superseded);
        if (applied)
        {
            CursorSlot = null;
        }
        return applied;
    }

    private void QueueActionReply(BattleActionReply reply)
    {
        var queued = ((BattleOp)new BattleOp.ActionReply(reply), -1L);
        // Normally the reply goes last; when it must precede playback it goes before the first
        // frame with a higher batch revision, so revisions -1, 3, 5 with reply 4 become -1, 3,
        // reply, 5.
        if (!_timeline.ShouldPrecedePlayback(reply.Revision))
        {
            _pending.Enqueue(queued);
            return;
        }
        for (var count = _pending.Count; count > 0; count--)
        {
            var item = _pending.Dequeue();
            if (queued.Item1 is not null && item.Revision > reply.Revision)
            {
                _pending.Enqueue(queued);
                // A null op marks the reply as placed so later items are not compared.
                queued = (null!, 0);
            }
            _pending.Enqueue(item);
        }
        if (queued.Item1 is not null)
        {
            _pending.Enqueue(queued);
        }
    }

    private void Flush(long? revision, bool preserveLoads = false)
    {
        var requested = revision ?? -1;
        if (revision is { } trailingRevision)
        {
            _trailingEffectsRevision = trailingRevision;
        }
        // A null revision is never admitted, while -1 is always admitted; anything else depends on
        // the timeline.
        var snapshotBatch = revision is { } flushed && _timeline.CanAdmitBatch(requested);
        if (snapshotBatch)
        {
            _timeline.ReceiveTurn(requested);
        }
        foreach (var op in _unversionedPlayback)
        {
            if (IsPresentationOnly(op))
            {
                _pending.Enqueue((op, -1));
                continue;
            }
            // When a revisionless Nxt closes the batch, loads survive only as Roster frames
            // carrying their stats, and effects and trails are tagged with the received turn.
            if (preserveLoads && op is BattleOp.Load legacyLoaded)
            {
                _pending.Enqueue((new BattleOp.Roster(legacyLoaded.Stats), -1));
                continue;
            }
            if (preserveLoads && op is BattleOp.Effects or BattleOp.InvalidEffects or BattleOp.Trails or BattleOp.InvalidTrails)
            {
                _pending.Enqueue((op, _timeline.ReceivedTurn));
            }
            else if (snapshotBatch)
            {
                // Other state frames are queued under the requested revision only for an admitted
                // batch and are dropped otherwise.
                _pending.Enqueue((op, requested));
            }
        }
        _unversionedPlayback.Clear();
    }

    public bool TryDeferSnapshot(BattleOp.ActionReply snapshot)
    {
        // Requeues a snapshot at the back only when it is older than the current snapshot revision
        // and a newer reply is still queued.
        if (snapshot.Reply.Revision >= _timeline.SnapshotRevision ||
            !_pending.Any(queued => queued.Op is BattleOp.ActionReply r && r.Reply.Revision > snapshot.Reply.Revision))
        {
            return false;
        }
        _pending.Enqueue((snapshot, -1));
        return true;
    }

    /// <summary>Apply the next frame. False means the queue is empty or gated.</summary>
    public bool TryAdvance(bool ending, out BattleOp op, out bool appliesState)
    {
        appliesState = true;
        // A lone Act waits for the frame that follows it unless the battle is ending.
        if (_pending.Count == 0 || (!ending && _pending.Count == 1 && _pending.Peek().Op is BattleOp.Act))
        {
            op = null!;
            return false;
        }

        var (frame, batchRevision) = _pending.Dequeue();
        op = frame;
        // Binding is judged before Advance, which may raise AppliedState; only frames that then
        // animate use the bound op.
        var presentationOp = _timeline.CanBindAnimation(batchRevision) ? _animationContext?.Bind(frame) ?? frame : frame;
        var disposition = _timeline.Advance(frame, batchRevision);
        // An Act that still plays takes the cursor slot; a Nxt that plays or is bindable, or an
        // applied Load, clears it.
        if (frame is BattleOp.Act act && disposition != BattlePlaybackDisposition.Supersede)
        {
            // Echo pairs with text arriving from the server, as do prompts in the
            // retained tail of its snapshot, but not new batches behind that tail.
            CursorSlot = act.Slot;
        }
        else if (frame is BattleOp.Nxt && (disposition != BattlePlaybackDisposition.Supersede
            || _timeline.CanBindAnimation(batchRevision)) ||
            frame is BattleOp.Load && disposition == BattlePlaybackDisposition.Apply)
        {
            CursorSlot = null;
        }
        switch (disposition)
        {
            case BattlePlaybackDisposition.Animate:
                appliesState = false;
                op = presentationOp;
                break;
            case BattlePlaybackDisposition.Supersede:
                op = new BattleOp.Superseded();
                break;
        }
        // With queue and buffer both empty there is nothing left to pair, so the cursor slot is
        // cleared.
        if (!HasPending)
        {
            CursorSlot = null;
        }
        return true;
    }
}
