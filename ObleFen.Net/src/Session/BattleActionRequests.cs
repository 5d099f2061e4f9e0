using ObleFen.Net.Protocol;

namespace ObleFen.Net.Session;

/// <summary>
/// At-most-one combat action request. The request is stamped with an action
/// identifier and waits for its exact reply; once the reply deadline passes,
/// an action-state query for the same identifier is sent.
/// </summary>
internal sealed class BattleActionRequests
{
    /// <summary>
    /// The wait before the first action-state query, and between repeated queries.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);
    private readonly TimeProvider _clock;
    internal const string PursuePrefix = "Pursue-";
    private long _sentAt;
    private bool _recovering;
    private bool _replyReceived;

    public BattleActionRequests(TimeProvider clock)
    {
        _clock = clock;
    }

    /// <summary>The current request, correlated through its reply.</summary>
    public OutgoingMessage? InFlight { get; private set; }

    /// <summary>Whether the current request is a move.</summary>
    public bool IsMove { get; private set; }

    /// <summary>
    /// Starts tracking a request, stamps it with a fresh action identifier and
    /// returns the stamped request to send.
    /// </summary>
    public OutgoingMessage Begin(OutgoingMessage message)
    {
        _sentAt = _clock.GetTimestamp();
        _recovering = false;
        _replyReceived = false;
        IsMove = message.Content.StartsWith("Move-", StringComparison.Ordinal) ||
            message.Content.StartsWith(PursuePrefix, StringComparison.Ordinal);
        // Each request gets a fresh identifier, so a late reply to an earlier request no longer
        // matches. Calling Begin again replaces the tracked request.
        InFlight = message with { ActionId = Guid.NewGuid().ToString("N") };
        return InFlight;
    }

    /// <summary>Whether a reply correlates with the in-flight request.</summary>
    public bool Matches(string id) => InFlight?.ActionId == id;

    /// <summary>Records that the reply to the in-flight request arrived.</summary>
    public void Receive(string id)
    {
        // A reply only stops recovery polling; InFlight stays set until Resolve.
        if (Matches(id))
        {
            _replyReceived = true;
        }
    }

    /// <summary>Clears the in-flight state after its reply was routed.</summary>
    public void Resolve(string id)
    {
        if (!Matches(id))
        {
            return;
        }

        InFlight = null;
        IsMove = false;
    }

    /// <summary>An action-state query to send when the reply deadline passed,
    /// else <see langword="null"/>; <paramref name="started"/> tells whether
    /// this query begins recovery.</summary>
    public OutgoingMessage? PollRecovery(out bool started)
    {
        started = false;
        if (InFlight is null || _replyReceived ||
            _clock.GetElapsedTime(_sentAt) < ReplyTimeout)
        {
            return null;
        }

        // Restarting the clock repeats the query every five seconds until a reply arrives. The
        // started flag is true only for the first query since Begin.
        _sentAt = _clock.GetTimestamp();
        started = !_recovering;
        _recovering = true;
        return new("combat/battleActionState", "system.script", InFlight.ActionId);
    }
}

/// <summary>
/// Fills a projected animation's actor-local origin from tile and slot state
/// observed before the action.
/// </summary>
internal sealed class BattleAnimationContext
{
    private readonly Dictionary<int, (int X, int Y)> _positions;
    private int _actorSlot;

    public BattleAnimationContext(BattleState state)
    {
        _positions = state.Combatants.ToDictionary(actor => actor.Slot, actor => (actor.X, actor.Y));
        _actorSlot = state.ActiveSlot;
    }

    public BattleOp Bind(BattleOp op)
    {
        if (op is BattleOp.Act act)
        {
            _actorSlot = act.Slot;
        }

        // A caster slot of 0 counts as unset. It is filled with the latest Act slot, or with the
        // active slot before any Act.
        if (op is BattleOp.Mgc mgc && mgc.CasterSlot == 0)
        {
            return mgc with { CasterSlot = _actorSlot };
        }

        if (op is not BattleOp.Move move)
        {
            return op;
        }

        (int, int)? origin = _positions.TryGetValue(move.Slot, out var value) ? value : null;
        // The origin is read before the new tile is stored, so chained moves animate from each
        // previous step: (2,3), then (4,3). Unknown slots get no origin.
        _positions[move.Slot] = (move.LocH, move.LocV);
        return move with { AnimationOrigin = origin };
    }
}
