/*
 * Drives a cell-by-cell walk for the active combatant. SetTarget queues a path from the movement
 * provider, and Continue releases one adjacent step when the caller is ready. ResolveReply, Apply
 * and Receive then match that step against server replies and battle ops. At most one step is
 * pending at a time. After a Move op confirms the step, preview moves come from the confirmed
 * count until a Nxt arrives. A target chosen mid-step is held and queued only once the step
 * continues.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

internal sealed partial class BattleWalkController
{
    private readonly BattleState _state;
    private readonly Func<BattleMovement> _movement;
    private readonly Queue<(int Col, int Row)> _path = new();
    private (int Col, int Row)? _step;
    private int _slot;
    private int _movesBeforeStep;
    private bool _moveConfirmed;
    private int? _confirmedMoves;
    /// <summary>
    /// Target chosen while a step is pending. Its path is built after the step resolves, not queued
    /// at once.
    /// </summary>
    private ((int Col, int Row) Target, bool AllowPathWalk)?
        _replacementTarget;

    public BattleWalkController(
        BattleState state,
        Func<BattleMovement> movement)
    {
        _state = state;
        _movement = movement;
    }

    public (int Col, int Row)? PendingStep => _step;

    /// <summary>
    /// With a step pending, shows one move fewer than before the step, floored at zero: 3 moves
    /// before gives 2.
    /// </summary>
    public int MovesAfterPendingStep =>
        _step is null
            ? PreviewMoves
            : Math.Max(0, _movesBeforeStep - 1);

    public bool IsWalking => HasInFlightStep || _path.Count > 0;

    /// <summary>
    /// _confirmedMoves is set when a Move matches the pending step and overrides the state's count
    /// until a Nxt or a prompt clears it.
    /// </summary>
    public int PreviewMoves => _confirmedMoves ?? _state.Moves;

    public bool LastAdvanceContinuesMove { get; private set; }

    public bool SetTarget((int Col, int Row) target, bool allowPathWalk)
    {
        IReadOnlyList<(int Col, int Row)> path = AllowedPathTo(target, allowPathWalk);
        if (path.Count == 0) return false;
        // Reached only with a usable path, so an unusable target leaves any existing queue
        // untouched.
        _path.Clear();
        if (_step is not null)
        {
            _replacementTarget = (target, allowPathWalk);
            return true;
        }

        // Records the walking slot so that later checks can end the walk once the turn passes to
        // another slot.
        _slot = _state.ActiveSlot;
        foreach (var cell in path) _path.Enqueue(cell);
        return true;
    }

    private IReadOnlyList<(int Col, int Row)> AllowedPathTo(
        (int Col, int Row) target,
        bool allowPathWalk)
    {
        var path = _movement().PathTo(target);
        // Without allowPathWalk only a one-cell path is allowed: a two-cell route yields empty,
        // and SetTarget returns false.
        return !allowPathWalk && path.Count != 1
            ? Array.Empty<(int Col, int Row)>()
            : path;
    }

    public (int Col, int Row)? Continue(bool ready)
    {
        if (_step is not null || !ready || !_path.TryDequeue(out var next)) return null;
        var active = _state.Active;
        if (active is null)
        {
            Reset();
            return null;
        }

        var current = BattleState.CellOf(active.X, active.Y);
        // The dequeued cell is dropped and the walk reset in four cases: the turn moved to another
        // slot, no moves remain, the cell left the reachable set, or the cell is not exactly one
        // orthogonal step away.
        if (_state.ActiveSlot != _slot || PreviewMoves < 1 ||
            !_movement().Reachable.Contains(next) ||
            Math.Abs(current.Col - next.Col) +
                Math.Abs(current.Row - next.Row) != 1)
        {
            Reset();
            return null;
        }
        _step = next;
        // Moves before the step. Apply expects the next Nxt for this slot to report exactly one
        // fewer.
        _movesBeforeStep = PreviewMoves;
        _moveConfirmed = false;
        return next;
    }

    public void Cancel()
    {
        _path.Clear();
        _replacementTarget = null;
    }

    public void Reset()
    {
        Cancel();
        _step = null;
        LastAdvanceContinuesMove = false;
    }

    private void ReconcileStep()
    {
        // Keeps the held replacement, or else the last queued cell as a path-walk target. The path
        // is rebuilt only if the same slot still acts.
        var replacement = _replacementTarget ??
            (_path.Count > 0 ? (_path.Last(), AllowPathWalk: true) : null);
        bool sameSlot = _state.ActiveSlot == _slot;
        Reset();
        _moveConfirmed = false;
        _confirmedMoves = null;
        LastAdvanceContinuesMove = sameSlot;
        if (!sameSlot || replacement is null) return;
        foreach (var cell in AllowedPathTo(
            replacement.Value.Target,
            replacement.Value.AllowPathWalk))
            _path.Enqueue(cell);
    }

    public bool ResolveReply(
        BattleActionReply reply,
        bool superseded,
        bool moveRequest,
        int previousSlot)
    {
        // An accepted move feeds a Move op at the active combatant's current cell, then the
        // reply's prompt op, through Apply. The step is confirmed only if that cell matches it.
        if (moveRequest && superseded) ReconcileStep();
        else if (moveRequest && reply.Status == "accepted" &&
            _state.Active is { } active)
        {
            Apply(new BattleOp.Move(
                active.Slot,
                active.X,
                active.Y,
                active.Dir));
            Apply(reply.ToPrompt());
        }
        else Reset();
        // True for a move request that continues the walk, or for one that was rejected while the
        // same slot is still active.
        return moveRequest &&
            (LastAdvanceContinuesMove ||
                (reply.Status == "rejected" &&
                    _state.ActiveSlot == previousSlot));
    }

    public void ApplyPromptState() => _confirmedMoves = null;

    public void Receive(BattleOp op)
    {
        // A turn passing to a different slot ends any walk in progress.
        if (op is BattleOp.Nxt nxt && IsWalking && nxt.Slot != _slot)
            Reset();
    }

    public void Apply(BattleOp op)
    {
        // Continues only if the step's Move was confirmed and the Nxt is for the same slot with
        // one move spent: 4 moves before the step needs Nxt.Moves of 3.
        LastAdvanceContinuesMove = op is BattleOp.Nxt nxt &&
            _step is not null &&
            _moveConfirmed &&
            nxt.Slot == _slot &&
            nxt.Moves == _movesBeforeStep - 1;
        // Any Nxt clears the confirmation, so each step must be confirmed anew.
        if (op is BattleOp.Nxt) { _moveConfirmed = false; _confirmedMoves = null; }
        if (_step is { } step)
        {
            if (op is BattleOp.Move move && move.Slot == _slot)
            {
                var cell = BattleState.CellOf(move.LocH, move.LocV);
                if (cell == step)
                {
                    _moveConfirmed = true;
                    _confirmedMoves = Math.Max(0, _movesBeforeStep - 1);
                }
            }
            if (op is BattleOp.Nxt)
            {
                // Clearing the step lets Continue release the next queued cell. A held
                // replacement's path is queued only now.
                if (LastAdvanceContinuesMove)
                {
                    _step = null;
                    if (_replacementTarget is { } replacement) {
                        _replacementTarget = null;
                        foreach (var cell in AllowedPathTo(
                            replacement.Target,
                            replacement.AllowPathWalk)) _path.Enqueue(cell);
                    }
                }
                else Reset();
            }
        }
        else if (op is BattleOp.Nxt && _path.Count > 0) Reset();
    }
}
