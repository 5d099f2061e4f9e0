using System.Globalization;
using System.Linq;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>
/// Sans-IO model of one battle instance plus the rules for entering one:
/// the server's stat stream, announcements and chat fold into a
/// <see cref="BattleState"/> as ops decode.
/// </summary>
/// <remarks>
/// Personal (boss) battles go through `combat/joinBattle` by id rather than
/// joining the world map battle's group.
/// </remarks>
public sealed class BattleFlow
{
    /// <summary>Memory of the battle log, in announcements.</summary>
    public const int LogCapacity = 50;

    private readonly string _userName;
    private readonly BattleLogNarrator _narrator;

    /// <summary>Gates repeated load/effect/trail frames the server resends while the stream settles.</summary>
    private string? _lastLoadStats;
    /// <summary>Likewise for the effect and trail tray loads.</summary>
    private string? _lastEffectsContent;
    private string? _lastTrailsContent;

    private bool _ending;
    private bool _finished;
    private readonly BattleActionRequests _requests;
    private readonly BattlePlaybackSequencer _playback;
    private readonly string _personalMap;

    /// <summary>
    /// Resend or recover a timed-out action request, or ask for the turn state
    /// when buffered playback has stalled.
    /// </summary>
    public IReadOnlyList<OutgoingMessage> PollActionTimeout()
    {
        if (BattleOver)
        {
            return [];
        }
        // Recovery of an in-flight request takes priority. A playback stall is polled only when
        // nothing is in flight.
        if (_requests.PollRecovery(out bool timedOut) is { } recovery)
        {
            if (timedOut)
            {
                // The plan is discarded before the recovery message goes out, so no stale step
                // follows it.
                DropAction("action reply timed out");
                ResetWalk();
                Note("Action reply timed out. Waiting for the server's turn state.");
            }
            return [recovery];
        }
        if (InFlightAction is not null || !_playback.PollIncompleteBatchTimeout(out bool stalled))
        {
            return [];
        }
        if (stalled)
        {
            DropAction("battle playback timed out");
            ResetWalk();
            Note("Battle playback timed out. Waiting for the server's turn state.");
        }
        // Each state request carries a fresh GUID in "N" form (32 hex digits, no hyphens).
        return [new OutgoingMessage("combat/battleActionState", "system.script", Guid.NewGuid().ToString("N"))];
    }

    /// <summary>The action request sent and not yet resolved.</summary>
    public OutgoingMessage? InFlightAction => _requests.InFlight;

    /// <summary>True while a non-move action awaits its reply.</summary>
    public bool AlreadyActed => InFlightAction is not null && !_requests.IsMove;

    public BattleFlow(string userName, string worldMap, int mobSprite,
        ChatModel? combatLog = null, TimeProvider? timeProvider = null)
        : this(userName, worldMap, BattleTarget.Shared(mobSprite), combatLog, timeProvider)
    {
    }

    private readonly HashSet<string> _openingRevisions = new(StringComparer.Ordinal);

    public BattleState State { get; } = new();

    /// <summary>The arena map named by the last battle-map message; empty until one arrives.</summary>
    public string ArenaMap { get; private set; } = "";

    /// <summary>The client's own map name, for leaving the battle back to it.</summary>
    public string WorldMap { get; private set; } = "";

    public BattleFlow(string userName, string worldMap, BattleTarget target,
        ChatModel? combatLog = null, TimeProvider? timeProvider = null)
    {
        var clock = timeProvider ?? TimeProvider.System;
        _requests = new BattleActionRequests(clock);
        _playback = new BattlePlaybackSequencer(clock);
        _walk = new BattleWalkController(State, () => Movement);
        _userName = userName;
        // _personalMap keeps the constructor's map for personal joins, because a battle-map
        // message can replace WorldMap.
        _personalMap = worldMap;
        WorldMap = worldMap;
        MobSprite = target.MobSprite;
        PersonalId = target.PersonalId ?? "";
        // For example, world map "harbor" with sprite 12 gives "harbor_12".
        BattleId = target.IsPersonal ? "" : $"{worldMap}_{target.MobSprite}";
        _narrator = new BattleLogNarrator(() => DisplayState, _userName, combatLog ?? new ChatModel());
    }

    /// <summary>`{map}_{sprite}` for world-map battles; empty for personal ones.</summary>
    public string BattleId { get; }

    /// <summary>
    /// The boss instance id for by-id personal battles, empty for world-map
    /// battles.
    /// </summary>
    public string PersonalId { get; }

    /// <summary>True when targeting a boss by id.</summary>
    public bool IsPersonal => PersonalId.Length > 0;

    /// <summary>The local player's name.</summary>
    public string UserName => _userName;

    /// <summary>
    /// The state shown while buffered operations play; the authoritative
    /// <see cref="State"/> otherwise.
    /// </summary>
    private BattleState? _displayState;
    public BattleState DisplayState => _displayState ?? State;

    /// <summary>
    /// The actor of the operation under the playback cursor, or the active
    /// slot when none is queued.
    /// </summary>
    public int PlaybackSlot => _playback.CursorSlot ?? State.ActiveSlot;

    /// <summary>The chat panel reused as a scrolling combat log.</summary>
    public ChatModel Chat => _narrator.Chat;

    /// <summary>The parsed battle stage.</summary>
    public MapSnapshot? Arena { get; private set; }

    /// <summary>Exact terrain when the server sent one; otherwise blocking items only.</summary>
    public MapGeometry? ArenaGeometry => _arenaGeometry;
    private MapGeometry? _arenaGeometry;


    public int MobSprite { get; private set; }

    public bool IsWatcher { get; private set; }

    /// <summary>True once the first battle-registry content arrived (the loading state).</summary>
    public bool Received { get; private set; }

    public bool BattleOver => _ending;

    /// <summary>Whether a scripted animation is playing; set by the caller.</summary>
    public bool ScriptedAnimationPlaying { get; set; }

    public bool AwaitingRespawn { get; private set; }

    /// <summary>The narrated battle log in plain text, newest last.</summary>
    public IReadOnlyList<string> Log => _narrator.Log;

    public bool HasPending => _playback.HasPending;

    /// <summary>
    /// True when the server is waiting for an action from your active party
    /// battler, after queued playback and animations have drained.
    /// </summary>
    public bool AwaitingLocalAction =>
        !BattleOver && !AwaitingRespawn && !IsWatcher && !HasPending && HasLocalPartyActor;

    /// <summary>
    /// True when another local battler may replace a selected-but-unconfirmed
    /// action during compact movement/animation windows.
    /// </summary>
    public bool CanChooseLocalAction =>
        !AlreadyActed && !AwaitingRespawn && !_playback.HasPendingTurnChange(State.ActiveSlot) &&
        (AwaitingLocalAction || CanChangePendingPlan);

    private bool HasLocalPartyActor =>
        State.Active is { } active && !active.Dead &&
        BattleSlots.IsLocalPartyMember(active, _userName);

    private bool CanChangePendingPlan =>
        !BattleOver && !IsWatcher && (IsWalking || HasPendingAction) && HasLocalPartyActor;

    /// <summary>
    /// Final check immediately before sending another action request: nothing
    /// in flight, no walk step awaiting its reply, and the local turn ready.
    /// </summary>
    public bool CanSubmitTarget(bool animationReady) =>
        animationReady && AwaitingLocalAction && InFlightAction is null &&
        !_walk.HasInFlightStep;

    private BattleMovement? _movement;
    /// <summary>The active actor's reachable tiles, cached until the state changes.</summary>
    public BattleMovement Movement => _movement ??= ComputeMovement(
        State.Active is { } active ? BattleState.CellOf(active.X, active.Y) : (0, 0),
        HasLocalPartyActor && !BattleOver && !IsWatcher && Arena is not null
            ? _walk.PreviewMoves : 0);

    /// <summary>Movement measured from a pending walk step, if any.</summary>
    private BattleMovement ActionMovement =>
        _walk.PendingStep is (var col, var row)
            ? ComputeMovement((col, row), _walk.MovesAfterPendingStep)
            : Movement;

    /// <summary>
    /// A trail belonging to the active slot turns walking into pursuit.
    /// </summary>
    private BattleTrail? ActiveTrail => State.Trails.FirstOrDefault(t => t.CasterSlot == State.ActiveSlot);

    private BattleMovement ComputeMovement((int Col, int Row) start, int moves)
    {
        return BattleMovement.Compute(
            start, moves, State.Cols, State.Rows,
            (c, r) => IsBlockedTile(c - 1, r - 1),
            State.Combatants.Where(c => !c.Dead && c.Slot != State.ActiveSlot)
                .SelectMany(BattleFootprint.Cells),
            ActiveTrail,
            State.Active?.Size ?? 1);
    }

    /// <summary>
    /// Queue an action only when the server is waiting for one. Returns the
    /// message to send, or null when another action is in flight or it is not
    /// the local turn.
    /// </summary>
    public OutgoingMessage? RequestAction(OutgoingMessage message)
    {
        // A second request while one is in flight is refused silently. Only the not-your-turn case
        // writes to the log.
        if (InFlightAction is not null)
        {
            return null;
        }

        if (!AwaitingLocalAction)
        {
            Note("Action unavailable. Wait until your turn is ready.");
            return null;
        }

        var request = _requests.Begin(message);
        _playback.ExpectIdentifiedReplies();
        return request;
    }
    private readonly BattleWalkController _walk;

    public bool IsWalking => _walk.IsWalking;

    /// <summary>
    /// True while a clicked skill/item/attack waits for its reachable or
    /// in-range position.
    /// </summary>
    public bool HasPendingAction => _pendingAction is not null;

    /// <summary>
    /// Clicking a foe attacks it, walking into range first when needed; any
    /// other tile walks there.
    /// </summary>
    public BattleClickResult? ClickTile(int col, int row, bool allowPathWalk = true, bool animationReady = true)
    {
        // Every click first cancels the previous plan, so at most one plan exists.
        if (!CanChooseLocalAction || State.Active is null) return null;

        CancelWalk();
        if (BattleMenu.FoeAt(State, _userName, col, row) is not null)
        {
            // A foe that cannot be reached or hit is not attacked.
            if (PreviewAttackPath(col, row) is null)
            {
                return null;
            }
            if (!CanSubmitTarget(animationReady))
            {
                // An action that is reachable but not yet submittable is remembered for
                // ContinueAction.
                _pendingAction = PendingAction(col, row);
                return null;
            }
            return AttackAt(col, row);
        }

        switch (WalkTo(col, row, animationReady, allowPathWalk))
        {
            case [var message]:
                return new BattleClickResult(message, false);
            default:
                return null;
        }
    }

    /// <summary>
    /// Send a pending action once the actor is ready, dropping it when the
    /// turn or the target changed.
    /// </summary>
    public BattleClickResult? ContinueAction(bool animationReady = true)
    {
        if (_pendingAction is not { } action || !CanSubmitTarget(animationReady) || IsWalking)
        {
            return null;
        }
        // A dead actor drops the plan just like a turn change.
        if (State.ActiveSlot != action.ActorSlot || State.Active is not { Dead: false })
        {
            DropAction("turn changed");
            return null;
        }
        // The slot lookup may find nobody or a new occupant. ValidateActionTarget drops the action
        // in either case.
        if (action.Target is { } expected &&
            State.Combatants.FirstOrDefault(c => c.Slot == expected.Slot) is var current &&
            !ValidateActionTarget(action, current))
        {
            return null;
        }

        // Recompute at the send boundary: after its walk the action must be in
        // range without further steps.
        var path = PreviewActionPath(action.Col, action.Row, action.Targeting);
        // The path must be empty only after a started walk. A pending action that never walked may
        // still start its walk below.
        if (_actionWalkStarted && path is not { Count: 0 })
        {
            Note("Action cancelled: the target is no longer in range.");
            CancelWalk();
            return null;
        }
        return StartAction(action, path);
    }

    /// <summary>
    /// Clicking a target with a skill sends the exact targeted payload instead
    /// of converting it to an attack. Client range/visibility gates mirror the
    /// server's send rules without duplicating its damage calculation.
    /// </summary>
    public BattleClickResult? ClickSkill(int col, int row, string skill,
        SkillTargeting targeting, bool animationReady = true)
    {
        if (!CanChooseLocalAction)
        {
            return null;
        }
        // A foe the skill cannot legally target is attacked instead.
        if (UsesAttackShortcut(col, row, targeting))
        {
            return ClickTile(col, row, animationReady: animationReady);
        }
        CancelWalk();
        if (State.Active is not { } actor)
        {
            return null;
        }
        // Targeted skills need a legal target inside the 1..Cols by 1..Rows grid.
        if (targeting.RequiresTarget && !HasLegalSkillTarget(actor, targeting, col, row))
        {
            return null;
        }

        // An untargeted skill is sent only when the actor is ready and the
        // skill can apply there; a targeted one may wait as a pending action.
        if (!targeting.RequiresTarget && !CanSubmitTarget(animationReady)) return null;

        if (!targeting.RequiresTarget && !BattleSkillTargeting.CanTarget(State, actor, targeting, col, row))
        {
            return null;
        }

        var path = PreviewActionPath(col, row, targeting);
        if (path is null)
        {
            return null;
        }
        var action = PendingAction(col, row, skill, targeting);
        if (!CanSubmitTarget(animationReady))
        {
            _pendingAction = action;
            return null;
        }
        return StartAction(action, path);
    }

    /// <summary>
    /// A click on a foe uses its attack path when no skill is selected, or when
    /// the selected targeted skill has no legal target there.
    /// </summary>
    public bool UsesAttackShortcut(int col, int row, SkillTargeting? targeting = null)
    {
        return BattleMenu.FoeAt(State, _userName, col, row) is not null &&
            (targeting is null ||
             targeting.RequiresTarget &&
             State.Active is { } actor &&
             !BattleSkillTargeting.HasLegalTargetAt(State, actor, targeting, col, row));
    }

    private bool HasLegalSkillTarget(
        Combatant actor, SkillTargeting targeting, int col, int row)
    {
        return col >= 1 && col <= State.Cols && row >= 1 && row <= State.Rows &&
            BattleSkillTargeting.HasLegalTargetAt(State, actor, targeting, col, row);
    }

    /// <summary>
    /// Preview the exact client-side action that a confirmation click would
    /// send. The origin is the pending walk step, or else the active actor's
    /// current cell.
    /// </summary>
    public BattleActionPreview? PreviewAction(int col, int row, SkillTargeting? targeting = null)
    {
        if (!CanChooseLocalAction || State.Active is not { } actor)
        {
            return null;
        }
        if (UsesAttackShortcut(col, row, targeting))
        {
            targeting = null;
        }
        else if (targeting is null ||
                 !targeting.RequiresTarget ||
                 !HasLegalSkillTarget(actor, targeting, col, row))
        {
            // Targeted skills are not authorized by browsing an unrelated tile.
            return null;
        }
        if (PreviewActionPath(col, row, targeting) is not { } path)
        {
            return null;
        }
        return new BattleActionPreview(_walk.PendingStep ?? BattleState.CellOf(actor.X, actor.Y), path);
    }

    private BattlePendingAction PendingAction(int col, int row, string skill = "", SkillTargeting? targeting = null)
    {
        int actorSlot = State.ActiveSlot;
        Combatant? target;
        // Illusion-scoped skills record the living illusion at the cell rather than any living
        // combatant.
        if (targeting?.Scope == "illusion" && State.Active is { } activeActor)
        {
            target = State.LivingIllusionAt(col, row, activeActor);
        }
        else
        {
            target = State.LivingAt(col, row);
        }
        return new BattlePendingAction(col, row, actorSlot, target, skill, targeting);
    }

    /// <summary>
    /// The steps a click at (col, row) walks before its action is in range:
    /// the attack path without a skill, an empty path for an untargeted skill
    /// that can apply, and null when the action is not possible. Preview and
    /// sending derive from the same answer.
    /// </summary>
    public IReadOnlyList<(int Col, int Row)>? PreviewActionPath(
        int col, int row, SkillTargeting? targeting = null)
    {
        if (targeting is null)
        {
            return PreviewAttackPath(col, row);
        }
        if (State.Active is not { } actor)
        {
            return null;
        }
        // Self, ally, and any-living skills are real if currently enabled; a
        // click they cannot apply to is no action at all.
        if (!targeting.RequiresTarget)
        {
            // An empty path means the skill is sent at once without walking.
            return BattleSkillTargeting.CanTarget(State, actor, targeting, col, row)
                ? Array.Empty<(int, int)>()
                : null;
        }

        bool RangeFrom(int c, int r) => BattleSkillTargeting.CanTargetFrom(
            State, actor, targeting, c, r, col, row);
        // Range is tested from tiles reachable after any pending walk step.
        return ActionMovement.PathIntoRange(RangeFrom);
    }

    /// <summary>
    /// The steps an attack on the foe at (col, row) walks before it is in
    /// range: attacks go in straight lines within the actor's range, and every
    /// tile a ranged shot crosses must be clear. Null when no foe stands there.
    /// </summary>
    public IReadOnlyList<(int Col, int Row)>? PreviewAttackPath(int col, int row)
    {
        if (BattleMenu.FoeAt(State, _userName, col, row) is not null)
        {
            return ActionMovement.PathIntoRange(
                (c, r) => AttackReachesFrom(c, r, col, row));
        }
        return null;
    }

    /// <summary>Whether the active actor would be in attack range without moving.</summary>
    public bool InAttackRange(int col, int row)
    {
        if (State.Active is not { } actor)
        {
            return false;
        }
        var (actorCol, actorRow) = BattleState.CellOf(actor.X, actor.Y);
        return AttackReachesFrom(actorCol, actorRow, col, row);
    }

    private bool AttackReachesFrom(int actorCol, int actorRow, int col, int row)
    {
        // A 3x3 target can be beside the actor's closer footprint tile while
        // its clicked anchor is two steps away. Range is therefore measured to
        // the nearest occupied tile, and melee also reaches it diagonally.
        if (State.LivingAt(col, row) is { Size: 3 } foe &&
            BattleFootprint.Nearest(foe, actorCol, actorRow) is var closest)
        {
            col = closest.Item1;
            row = closest.Item2;
            // Melee (Range 1) also reaches the nearest footprint tile diagonally. Longer ranges
            // fall through to the straight-line rule using that tile.
            if (State.Range == 1 &&
                Math.Max(Math.Abs(col - actorCol), Math.Abs(row - actorRow)) == 1)
            {
                return true;
            }
        }
        // This is Manhattan distance. Zero rejects the actor's own cell, and a range below 1
        // counts as 1. For example, an actor at (2,2) and a foe at (2,5) with Range 3 gives
        // distance 3 in one column, so tiles (2,3) and (2,4) are checked and the end tile is not.
        int distance = Math.Abs(col - actorCol) + Math.Abs(row - actorRow);
        if (distance < 1 || distance > Math.Max(1, State.Range) ||
            (col != actorCol && row != actorRow))
        {
            return false;
        }
        int step = Math.Sign(col - actorCol);
        int rowStep = Math.Sign(row - actorRow);
        for (int i = 1; i < distance; i++)
        {
            // Cells here are 1-based while IsBlockedTile takes 0-based indices, hence the -1.
            if (IsBlockedTile(actorCol + step * i - 1, actorRow + rowStep * i - 1))
            {
                return false;
            }
        }
        return true;
    }

    private BattleClickResult? AttackAt(int col, int row)
        => StartAction(PendingAction(col, row), PreviewAttackPath(col, row));

    /// <summary>
    /// Send an action that is already in range, or keep it pending and start
    /// walking (or pursuing along the trail) toward the end of its path.
    /// </summary>
    private BattleClickResult? StartAction(BattlePendingAction action, IReadOnlyList<(int Col, int Row)>? path)
    {
        if (path is null)
        {
            CancelWalk();
            return null;
        }
        // An empty path means the action is already in range, so the request goes out now. A
        // refused request yields no result.
        if (path.Count == 0)
        {
            CancelWalk();
            var request = RequestAction(action.Targeting is null
                ? BuildAttack(action.Col, action.Row)
                : BuildSkill(action.Col, action.Row, action.Skill));
            return request is null ? null : new BattleClickResult(request, true);
        }

        // The action waits while walking, and _actionWalkStarted makes ContinueAction insist on
        // range once the walk ends.
        _pendingAction = action;
        _actionWalkStarted = true;
        var destination = path[path.Count - 1];
        // With a trail, one pursue request to the path's last tile replaces step-by-step walking.
        if (ActiveTrail is not null)
        {
            var pursueRequest = RequestAction(BuildPursue(destination.Col, destination.Row));
            return pursueRequest is null ? null : new BattleClickResult(pursueRequest, false);
        }

        _walk.SetTarget(destination, true);
        switch (ContinueWalk())
        {
            case [var message]:
                return new BattleClickResult(message, false);
            default:
                return null;
        }
    }

    /// <summary>
    /// Walk toward a clicked tile, or pursue along the active trail when the
    /// actor has one.
    /// </summary>
    public IReadOnlyList<OutgoingMessage> WalkTo(int col, int row, bool animationReady = true, bool allowPathWalk = true)
    {
        // A send already in flight must be answered before a fresh click can
        // replace it. The walk's own reply is the exception: its confirmation
        // is the send boundary the next pending step builds on.
        if (InFlightAction is not null && !_walk.HasInFlightStep)
        {
            return [];
        }
        CancelWalk();
        if (ActiveTrail is not null)
        {
            // Pursuit is sent as its own battle action, only to a reachable tile.
            if (!animationReady || !AwaitingLocalAction ||
                !Movement.Reachable.Contains((col, row)))
            {
                return [];
            }

            var pursueRequest = RequestAction(BuildPursue(col, row));
            return pursueRequest is null ? [] : [pursueRequest];
        }
        // SetTarget is never called when the turn is not local and no walk step is in flight.
        if (!AwaitingLocalAction && !_walk.HasInFlightStep ||
            !_walk.SetTarget((col, row), allowPathWalk))
        {
            return [];
        }

        return ContinueWalk(animationReady);
    }

    /// <summary>
    /// Send the next queued step while the plan remains legal. The reply may
    /// still reject it, and the server's fresh geometry resets the plan before
    /// the next send.
    /// </summary>
    public IReadOnlyList<OutgoingMessage> ContinueWalk(bool animationReady = true)
    {
        if (InFlightAction is not null && !_walk.HasInFlightStep)
        {
            return [];
        }

        bool wasWalking = IsWalking;
        var step = _walk.Continue(animationReady && AwaitingLocalAction);
        // A walk that stops on its own without producing a step drops the action it was carrying.
        if (wasWalking && !IsWalking && step is null)
        {
            DropAction("the walk can no longer continue");
        }
        if (step is not (var col, var row))
        {
            return [];
        }

        var request = RequestAction(BuildMove(col, row));
        return request is null ? [] : [request];
    }

    public void CancelWalk()
    {
        _pendingAction = null;
        _actionWalkStarted = false;
        _walk.Cancel();
    }

    private void DropAction(string reason)
    {
        // The log line is written only when an action was actually pending.
        if (_pendingAction is not null)
        {
            Note($"Action cancelled: {reason}.");
        }
        CancelWalk();
    }

    private bool ValidateActionTarget(BattlePendingAction action, Combatant? current)
    {
        if (action.Target is not { } target)
        {
            return true;
        }
        if (current is not { Dead: false })
        {
            DropAction("target died");
            return false;
        }
        // A new occupant of the same slot must not inherit the action:
        // identity, owner, cell, and the clicked footprint tile must all
        // still hold.
        var cell = BattleState.CellOf(current.X, current.Y);
        var recorded = BattleState.CellOf(target.X, target.Y);
        if (current.Name != target.Name ||
            !BattleSlots.IsOwnedBy(current, target.Owner) ||
            cell != recorded ||
            !BattleFootprint.Contains(current, action.Col, action.Row))
        {
            DropAction("target moved or changed");
            return false;
        }
        return true;
    }

    private void CheckPendingAction(BattleOp op)
    {
        if (_pendingAction is not { } action)
        {
            return;
        }
        // Load or Act always drop the pending action. A turn prompt drops it only when it names
        // another slot.
        if (op is BattleOp.Load or BattleOp.Act ||
            op is BattleOp.Nxt turn && turn.Slot != action.ActorSlot)
        {
            DropAction("turn changed");
            return;
        }
        if (action.Target is not { } target)
        {
            return;
        }
        // A death by slot, a party wipe of the target's owner, or lethal damage to the target all
        // count as the target dying.
        if (op is BattleOp.Ded ded &&
            (ded.Slot == target.Slot || ded.PartyWipe && target.IsPartyMember &&
             BattleSlots.IsOwnedBy(target, ded.Owner)) ||
            op is BattleOp.Dmg { Dead: true } damage &&
            damage.TargetSlot == target.Slot)
        {
            DropAction("target died");
            return;
        }
        // Only a move that lands on a different cell drops the action.
        if (op is BattleOp.Move { Slot: var movedSlot } move && movedSlot == target.Slot &&
            BattleState.CellOf(move.LocH, move.LocV) != BattleState.CellOf(target.X, target.Y))
        {
            DropAction("target moved");
            return;
        }
        if (op is BattleOp.Upd update && update.Slot == target.Slot)
        {
            // An update is checked against the slot's record as it will stand after the update.
            ValidateActionTarget(
                action, BattleSlots.AfterUpdate(update.Slot, update.Record, State.At(update.Slot)));
        }
    }

    private void ResetWalk()
    {
        // Unlike CancelWalk, this also clears the movement cache and resets the walk rather than
        // cancelling it.
        _movement = null;
        _pendingAction = null;
        _actionWalkStarted = false;
        _walk.Reset();
    }

    // MARK: - Entry / exit

    /// <summary>Personal battles announce by the bare id the server also sends back.</summary>
    private string EndSignal => IsPersonal ? PersonalId : MobSprite.ToString(CultureInfo.InvariantCulture);

    private BattlePendingAction? _pendingAction;

    private bool _actionWalkStarted;

    /// <summary>
    /// Terrain truth first: item-derived collision can be coarser than the
    /// exact walkability mask.
    /// </summary>
    public bool IsBlockedTile(int col, int row)
    {
        if (_arenaGeometry?.IsBlocked(col, row) == true)
        {
            return true;
        }
        if (Arena is { } arena)
        {
            foreach (var item in arena.Items)
            {
                // Only blocking furniture counts; other items stay walkable.
                if (!BlockingFurniture.IsBlocking(item.Name))
                {
                    continue;
                }
                var (itemCol, itemRow) = BattleState.CellOf(item.X, item.Y);
                // CellOf yields 1-based cells and the arguments are 0-based, hence the +1.
                if (itemCol == col + 1 && itemRow == row + 1)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>The messages that drop the client into its battle group.</summary>
    public IReadOnlyList<OutgoingMessage> OnEnter() =>
        IsPersonal
            ? [new OutgoingMessage("combat/joinBattle", "system.script", $"phase:{_personalMap}:{PersonalId}")]
            : new OutgoingMessage[]
              {
                  new("JoinGroup", "System", $"@{BattleId}"),
                  new("combat/joinBattle", "system.script", $"{WorldMap}_{MobSprite}"),
              };

    /// <summary>Watching skips the action request and asks only for the feed.</summary>
    public IReadOnlyList<OutgoingMessage> OnWatch() =>
        new OutgoingMessage[]
        {
            new("JoinGroup", "System", $"@{BattleId}"),
            new("combat/watchBattle", "system.script", $"{WorldMap}_{MobSprite}"),
        };

    /// <summary>
    /// Drain the watched operations, and only then leave the battle group and
    /// stop watching.
    /// </summary>
    public IReadOnlyList<OutgoingMessage> StopWatching()
    {
        // Both flags are set before draining, so no local action can be chosen and ConfirmFlee
        // sends nothing while the queue empties.
        AwaitingRespawn = true;
        _ending = true;
        while (TryAdvance(out _)) { }
        CompleteIfDrained();
        var leaveGroup = LeaveBattleGroup();
        var messages = new OutgoingMessage[leaveGroup.Count + 1];
        var index = 0;
        foreach (var message in leaveGroup)
        {
            messages[index++] = message;
        }
        // Stop-watching always goes last, after any group exit.
        messages[index] = new OutgoingMessage("combat/stopWatching", "system.script", "X");
        return messages;
    }

    /// <summary>Group exit; only world-map battles joined a group.</summary>
    private IReadOnlyList<OutgoingMessage> LeaveBattleGroup() =>
        IsPersonal
            ? []
            : new OutgoingMessage[] { new("LeaveGroup", "System", $"@{BattleId}") };

    public static OutgoingMessage BuildMove(int col, int row) => Click("Move", col, row);
    /// <summary>Trail pursuit to a cell.</summary>
    public static OutgoingMessage BuildPursue(int col, int row) =>
        new("combat/battleClick", "system.script", $"{BattleActionRequests.PursuePrefix}{col}-{row}");
    public static OutgoingMessage BuildAttack(int col, int row) => Click("Attack", col, row);

    /// <summary>
    /// Defend and Flee take no target and always carry cell 1-1.
    /// </summary>
    public static OutgoingMessage BuildDefend() => Click("Defend", 1, 1);
    public static OutgoingMessage BuildFlee() => Click("Flee", 1, 1);

    /// <summary>A targeted skill: the script-side Skill-"col-row-id" command.</summary>
    public static OutgoingMessage BuildSkill(int col, int row, string skill) =>
        new("combat/battleClick", "system.script", $"Skill-{col}-{row}-{skill}");

    /// <summary>An item lands on its target like a skill; 1-based invSlot.</summary>
    public static OutgoingMessage BuildItem(int col, int row, int invSlot) =>
        new("combat/battleClick", "system.script", $"Item-{col}-{row}-{invSlot}");

    /// <summary>
    /// Every click shares the "&lt;command&gt;-&lt;col&gt;-&lt;row&gt;" form; for example, an
    /// attack at column 4, row 7 sends "Attack-4-7".
    /// </summary>
    private static OutgoingMessage Click(string command, int col, int row) =>
        new("combat/battleClick", "system.script", $"{command}-{col}-{row}");

    // MARK: - Inbound

    /// <summary>
    /// Decode one inbound message and return messages to answer with (the
    /// arena fetch, flee and respawn requests, group exits).
    /// </summary>
    public IReadOnlyList<OutgoingMessage> Handle(string subject, string senderId, string content)
    {
        // These subjects mark Received before dispatch, whatever their content.
        if (subject is "BattleQueue" or "BattleMap" or "BattleArenaMap" or "batelwatch")
        {
            Received = true;
        }

        switch (subject)
        {
            case "zBattleAction":
                switch (BattleActionReply.Parse(content))
                {
                    case BattleActionReplyParseResult.Success { Reply: var reply }:
                        return HandleActionReply(reply);
                    case BattleActionReplyParseResult.ProtocolError error:
                        Note($"Protocol error in zBattleAction: {error.Message}");
                        return [];
                    default:
                        return [];
                }
            case "zInventory":
                // The bag's item names and quantities feed the narrator.
                var snapshot = InventoryPayload.ParseSnapshot(content);
                if (snapshot.Error is { } inventoryError)
                {
                    Note($"Protocol error in zInventory: {inventoryError.Message}");
                }
                if (snapshot.HasValidItems)
                {
                    _narrator.ReadInventory(snapshot.Items);
                }
                return [];

            case "BattleQueue":
                if (BattleOp.Parse(content) is { } op)
                {
                    if (op is BattleOp.Start start)
                    {
                        // Each opening revision plays at most once, and a resent Start with a
                        // known revision leaves the queue alone. Nothing in this class clears the
                        // set, so the rule spans the whole battle.
                        if (_openingRevisions.Add(start.Revision))
                        {
                            // Opening auras discard a pending plan; an empty
                            // opening leaves it alone.
                            if (start.Auras.Count > 0)
                            {
                                ResetWalk();
                            }
                            foreach (var aura in start.Auras)
                            {
                                _playback.EnqueueOpening(aura);
                            }
                        }
                        return [];
                    }
                    if (op is BattleOp.Load load)
                    {
                        // A Load with the same stats as the last one is dropped as a resend. A new
                        // Load reopens the effect and trail gates, so an identical tray after it
                        // plays again.
                        if (_lastLoadStats == load.Stats)
                        {
                            return [];
                        }
                        _lastLoadStats = load.Stats;
                        _lastEffectsContent = null;
                        _lastTrailsContent = null;
                    }
                    else if (op is BattleOp.Effects or BattleOp.InvalidEffects)
                    {
                        if (_lastEffectsContent == content)
                        {
                            return [];
                        }
                        _lastEffectsContent = content;
                    }
                    else if (op is BattleOp.Trails or BattleOp.InvalidTrails)
                    {
                        if (_lastTrailsContent == content)
                        {
                            return [];
                        }
                        _lastTrailsContent = content;
                    }
                    else
                    {
                        // Any other op resets all three gates, so a repeated frame after an
                        // intervening op is not taken for a resend.
                        _lastEffectsContent = null;
                        _lastTrailsContent = null;
                        _lastLoadStats = null;
                    }
                    _playback.Receive(op);
                }
                return [];

            case "BattleMap":
                return OnBattleMap(content);

            case "BattleArenaMap":
                // A new arena changes blocking items, so the movement cache is invalidated.
                Arena = MapFileBlob.Parse(content);
                _movement = null;
                return [];

            case "zGeometry":
                _arenaGeometry = MapGeometry.Parse(content);
                // Exact geometry also sets the grid size used by range and movement checks.
                State.SetDims(_arenaGeometry.Cols, _arenaGeometry.Rows);
                _movement = null;
                return [];

            case "batelwatch":
                // Watching: this client takes no actions, so its plans go.
                IsWatcher = true;
                ResetWalk();
                _movement = null;
                return [];

            case "sqa":
                // Move rejections count only while legacy prompts are accepted;
                // the notice itself always reaches the log.
                if (_playback.AcceptsLegacyPrompts &&
                    (content.Contains("You can't move there!") ||
                     content.Contains("You are held in place")))
                {
                    DropAction("move was rejected");
                    ResetWalk();
                }
                _narrator.Notice(content);
                return [];

            case "fl44i1h23g":
                // A legacy flee prompt counts only while such prompts are accepted.
                if (!_playback.AcceptsLegacyPrompts)
                {
                    return [];
                }
                return ConfirmFlee();
        }

        // Respawn: leave the group and ask the server to respawn.
        if (subject == "RSPWNi")
        {
            // Playback is flushed before _ending is set. CompleteIfDrained then finishes the log
            // only if nothing remains pending.
            _playback.FlushOnEnd();
            AwaitingRespawn = false;
            _ending = true;
            CompleteIfDrained();
            ResetWalk();
            _movement = null;
            var leaveGroup = LeaveBattleGroup();
            var messages = new OutgoingMessage[leaveGroup.Count + 1];
            var index = 0;
            foreach (var message in leaveGroup)
            {
                messages[index++] = message;
            }
            messages[index] = new OutgoingMessage("combat/respawn", "system.script", "X");
            return messages;
        }

        // Only this battle's end signal counts: the personal id, or the mob sprite in invariant
        // digits. Other end signals fall through to the chat log.
        if (subject == "EndingBatool" && content == EndSignal)
        {
            _playback.FlushOnEnd();
            _ending = true;
            CompleteIfDrained();
            ResetWalk();
            _movement = null;
            return LeaveBattleGroup();
        }

        Chat.Ingest(subject, content);
        return [];
    }

    private IReadOnlyList<OutgoingMessage> HandleActionReply(BattleActionReply reply)
    {
        _requests.Receive(reply.Id);
        _playback.ReceiveReply(reply, State);
        if (reply.Status == "state")
        {
            // A "state" reply drops the display copy so the authoritative State shows.
            _displayState = null;
        }
        // Buffered ops are discarded and the group is left once. A second ended reply finds
        // BattleOver already set.
        if (reply.Ended && !BattleOver)
        {
            _playback.DiscardBuffered();
            _ending = true;
            return LeaveBattleGroup();
        }
        // Flee is confirmed only for the reply to this client's own request, and only when it is
        // accepted or answered with state.
        if (_requests.Matches(reply.Id) && reply.Flee && reply.Status is "accepted" or "state")
        {
            return ConfirmFlee();
        }
        return [];
    }

    private IReadOnlyList<OutgoingMessage> ConfirmFlee()
    {
        // AwaitingRespawn makes confirmation one-shot. A second flee reply or legacy prompt sends
        // nothing.
        if (AwaitingRespawn || BattleOver)
        {
            return [];
        }
        AwaitingRespawn = true;
        _narrator.ConfirmFlee();
        return new OutgoingMessage[]
        {
            new("combat/flee", "system.script", "X"),
        };
    }

    private void CancelPlansForAppliedState(BattleOp op)
    {
        // Play a few more steps only while the server agrees with the plan's
        // own destination; a redirected edge cancels before the next step.
        _walk.Receive(op);

        // A pending action whose turn or target is gone is dropped.
        CheckPendingAction(op);
    }

    private BattlePlaybackResult ApplyActionReply(BattleOp.ActionReply response)
    {
        var reply = response.Reply;
        bool matched = _requests.Matches(reply.Id);
        bool moving = matched && _requests.IsMove;
        // Pursuit is recognised by the "Pursue-" prefix that BuildPursue writes, so the two must
        // change together. It is read here, before Resolve runs below.
        bool pursuing = matched &&
            InFlightAction!.Content.StartsWith(BattleActionRequests.PursuePrefix, StringComparison.Ordinal);
        // The turn owner is read before any snapshot applies, so the checks below can tell whether
        // this reply moved the turn to another slot.
        int turnSlot = State.ActiveSlot;
        if (_playback.TryApplySnapshot(reply.Revision, out var applied))
        {
            _displayState = null;
            // Plans are tested against the reply's prompt before the snapshot replaces State, so
            // they are compared with the pre-snapshot battlers.
            CancelPlansForAppliedState(reply.ToPrompt());
            // The snapshot supersedes any pending delayed-damage updates.
            _narrator.ResetSecondaryDamageUpdates();
            State.LoadActionSnapshot(reply.Stats);
            State.Apply(reply.ToPrompt());
            // The snapshot can replace a slot without any op naming it, so a pending action's
            // target is checked again against the freshly loaded slot.
            if (_pendingAction is { Target: { } pendingTarget } pending)
            {
                ValidateActionTarget(pending, State.At(pendingTarget.Slot));
            }
            _walk.ApplyPromptState();
        }
        if (!matched)
        {
            // An unmatched reply counts as consumed only when nothing is in flight and its
            // snapshot handed the turn to another slot.
            bool consumed = InFlightAction is null && turnSlot != State.ActiveSlot;
            return new BattlePlaybackResult(response, consumed, false, false);
        }
        if (pursuing)
        {
            // Pursuit is accepted only with an "accepted" status, no applied snapshot, and the
            // same slot still active. In every other case the plan is dropped.
            bool accepted = reply.Status == "accepted" && !applied &&
                State.ActiveSlot == turnSlot;
            if (!accepted)
            {
                DropAction("pursuit was rejected or the turn changed");
            }
            _requests.Resolve(reply.Id);
            _movement = null;
            return new BattlePlaybackResult(response, true, State.ActiveSlot == turnSlot, accepted);
        }
        bool continues = _walk.ResolveReply(reply, applied, moving, turnSlot);
        // A non-move reply always ends the walk. A move reply ends it only when the walk cannot
        // continue, and the reason depends on whether the server rejected it outright.
        if (!moving)
        {
            CancelWalk();
        }
        else if (!_walk.LastAdvanceContinuesMove)
        {
            DropAction(reply.Status == "rejected" && !applied
                ? "move was rejected"
                : "turn changed or the move was not confirmed");
        }
        _requests.Resolve(reply.Id);
        _movement = null;
        return new BattlePlaybackResult(response, true, continues, _walk.LastAdvanceContinuesMove);
    }

    /// <summary>
    /// A locally decided line (item outcome, action refusal) merged into the
    /// combat log.
    /// </summary>
    public void Note(string line) => _narrator.AppendLog(line);

    /// <summary>Capture an item's name while the action sits in the local inventory.</summary>
    public void NoteAction(OutgoingMessage message, string itemName = "") => _narrator.NoteAction(message, itemName);

    /// <summary>
    /// Advance playback by one operation; an action the cursor can pair with
    /// its following operation advances once more.
    /// </summary>
    /// <returns><c>false</c> when nothing could be advanced.</returns>
    public bool TryAdvancePlayback(out BattlePlaybackResult result)
    {
        if (!TryAdvance(out result))
        {
            return false;
        }
        // An act the cursor can pair advances once more. The result returned is the second one's.
        if (result.Operation is BattleOp.Act && _playback.CanPairCursor)
        {
            TryAdvance(out result);
        }
        return true;
    }

    public bool TryAdvance(out BattlePlaybackResult result)
    {
        result = default;
        if (!_playback.TryAdvance(_ending, out var op, out bool animated))
        {
            return false;
        }
        // A late reply to the request still in flight becomes Superseded when its snapshot can be
        // deferred, so it is neither narrated nor applied here.
        if (op is BattleOp.ActionReply late &&
            _requests.Matches(late.Reply.Id) &&
            _playback.TryDeferSnapshot(late))
        {
            op = new BattleOp.Superseded();
        }
        result = new BattlePlaybackResult(op, false, false, false);
        if (op is BattleOp.Superseded)
        {
            CompleteIfDrained();
            return true;
        }

        // A turn prompt for another slot counts as consumed only when no request is in flight.
        bool consumed = op is BattleOp.Nxt nxt &&
            InFlightAction is null && nxt.Slot != State.ActiveSlot;
        // Prompts with a negative revision are legacy prompts. They may drive the walk only while
        // legacy prompts are accepted.
        bool actionPromptsAccepted = op is BattleOp.Nxt { Revision: < 0 } &&
            _playback.AcceptsLegacyPrompts;
        var resolved = ResolvedBattleEvent.Resolve(op, DisplayState);
        result = result with { Resolved = resolved };
        _narrator.BeforeApply(resolved);
        if (!animated)
        {
            // An unanimated operation updates only the display copy, taken
            // before the first update or death it shows.
            if (op is BattleOp.Upd or BattleOp.Ded && _displayState is null)
            {
                _displayState = State.CopyForPlayback();
            }
            _displayState?.Apply(resolved);
            _narrator.AfterApply(op, false);
            CompleteIfDrained();
            return true;
        }
        if (op is BattleOp.ActionReply actionForInstantPlayback)
        {
            result = ApplyActionReply(actionForInstantPlayback);
        }
        else
        {
            CancelPlansForAppliedState(op);
            // With a display copy, State takes the raw op and the copy takes the resolved event.
            // Without one, State takes the resolved event directly.
            if (_displayState is { } display)
            {
                State.Apply(op);
                display.Apply(resolved);
            }
            else
            {
                State.Apply(resolved);
            }

            // A prompt landing after a movement-denied turn swap must not
            // resume the dead walk through its leftover preview state.
            if (op is BattleOp.Nxt)
            {
                _walk.ApplyPromptState();
            }
            // Stage-1/response prompts stay local-only. Their ids cannot
            // resolve an in-flight request or authorize the next local step.
            bool continues = false;
            if (op is not BattleOp.Nxt || actionPromptsAccepted)
            {
                _walk.Apply(op);
                continues = _walk.LastAdvanceContinuesMove;
            }
            result = new BattlePlaybackResult(op, consumed, false, continues);
        }

        // A turn hand-off can eat an action's recovery edge without replacing
        // validated geometry, so invalidate its confirmation basis too.
        _movement = null;
        // A legacy prompt that does not continue the move ends the plan.
        if (actionPromptsAccepted && !result.ContinuesMove)
        {
            DropAction("turn changed or the move was not confirmed");
        }
        result = result with { Resolved = resolved };
        _narrator.AfterApply(op, result.ContinuesMove);
        CompleteIfDrained();
        return true;
    }

    private IReadOnlyList<OutgoingMessage> OnBattleMap(string content)
    {
        // "<arena>_<mobSprite>_<worldMap>"; a shorter form names only the
        // arena. Without an arena name nothing is fetched.
        string body = content.StartsWith('^') ? content[1..] : content;
        string[] parts = body.Split('_');
        if (parts.Length >= 3)
        {
            ArenaMap = parts[0];
            MobSprite = int.TryParse(parts[1], out int parsed) ? parsed : 0;
            WorldMap = parts[2];
        }
        else if (parts.Length >= 1)
        {
            // Split always returns at least one element, so shorter forms take the whole body as
            // the arena name.
            ArenaMap = parts[0];
        }

        if (ArenaMap.Length == 0)
        {
            return [];
        }
        return new OutgoingMessage[]
        {
            new("combat/battleArena", "system.script", ArenaMap),
        };
    }

    private void CompleteIfDrained()
    {
        // The display copy is dropped as soon as playback drains. The narrator completes only
        // once, after the battle is over and drained.
        if (!HasPending)
        {
            _displayState = null;
        }
        if (!BattleOver || HasPending || _finished)
        {
            return;
        }
        _finished = true;
        _narrator.Complete();
    }

    /// <summary>The world-screen restoration the act performs on exit.</summary>
    public void RestoreChatTab() => _narrator.RestoreChatTab();
}
