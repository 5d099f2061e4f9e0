using ObleFen.Net.Wire;
using System.Globalization;
using System.Linq;

namespace ObleFen.Net.Session;

/// <summary>
/// Client model for the turn-in window: pick a quest (the server's
/// full-quest-records list), pick any optional rewards from its
/// <b>own</b> choice groups, and send one <c>quests/turnIn</c> - the
/// macro (<c>Name[ Reward,Reward...]</c>) built here from what the
/// server listed, never the reverse.
/// </summary>
/// <remarks>
/// Every client-side refusal (not ready, nothing picked, already waiting)
/// sends nothing. <c>CanComplete</c> is the whole local gate: the quest
/// must be ready, and every choice group must be resolved with one of its
/// own rewards.
/// </remarks>
public sealed class QuestTurnInDialogue
{
    /// <summary>The server's full quest records for the standing quests.</summary>
    public IReadOnlyList<TurnInQuest> Quests { get; }

    /// <summary>Quest currently shown and the subject of Complete (0-based).</summary>
    public int Selected { get; private set; }

    /// <summary>
    /// Maps a choice group to the index of its picked reward, so each group holds at most one pick
    /// and a later pick of the same group replaces the earlier one.
    /// </summary>
    private readonly Dictionary<int, int> _picks = new();

    /// <summary>Why the last send was refused, for the window to render.</summary>
    public string Refusal { get; private set; } = "";

    public QuestTurnInDialogue(IReadOnlyList<TurnInQuest> quests) => Quests = quests;

    /// <summary>The selected quest, or null for an empty list.</summary>
    public TurnInQuest? Quest => Quests.Count > 0 ? Quests[Selected] : null;

    /// <summary>
    /// Only one turn-in can be in flight; the server's answer is matched to it by quest name.
    /// </summary>
    private readonly PendingReply _reply = new();

    /// <summary>A turn-in is in flight.</summary>
    public bool Pending => _reply.Pending;

    /// <summary>
    /// Whether Complete would send, so the button is only live for
    /// turn-ins a valid macro can produce.
    /// </summary>
    public bool CanComplete => !Pending && Quest is { Ready: true } quest
        && quest.Rewards.All(r => !r.Reward.IsChoice || _picks.ContainsKey(r.Reward.ChoiceGroup));

    /// <summary>Switch the displayed quest; choices belong to one quest so a change clears them.</summary>
    public void SelectQuest(int index)
    {
        // Re-selecting the current quest returns early, so existing picks are kept; an
        // out-of-range index is ignored.
        if (Pending || index < 0 || index >= Quests.Count || index == Selected) return;
        Selected = index;
        _picks.Clear();
        Refusal = "";
    }

    /// <summary>
    /// Pick a choice reward by its index in the quest's record list;
    /// replaces any earlier pick of the same group. A non-choice reward
    /// has no group to resolve and is ignored.
    /// </summary>
    public void PickReward(int index)
    {
        if (Pending || Quest is not { Ready: true } quest) return;
        // An index that is not in the list, or that names a non-choice reward, finds nothing and
        // changes no pick.
        var entry = quest.Rewards.FirstOrDefault(r => r.Index == index && r.Reward.IsChoice);
        if (entry is { } choice) _picks[choice.Reward.ChoiceGroup] = index;
    }

    /// <summary>Whether a choice reward is the group's current pick.</summary>
    public bool IsPicked(int index) => _picks.ContainsValue(index);

    /// <summary>
    /// Build the turn-in macro with the picks in choice-group order and
    /// mark the request in flight, or null when the local gate refuses.
    /// </summary>
    public OutgoingMessage? Complete()
    {
        // The local gate is checked before TryBegin, so a refused send never leaves a request
        // marked in flight.
        if (!CanComplete || Quest is not { } quest || !_reply.TryBegin(quest.Name)) return null;
        Refusal = "";

        // Ordering by group keeps the macro independent of click order: picks {2:5, 0:1} give
        // "Name 1,5". Invariant culture keeps the digits plain ASCII.
        var picks = string.Join(',', _picks.OrderBy(p => p.Key)
            .Select(p => p.Value.ToString(CultureInfo.InvariantCulture)));
        // With no picks the macro is the bare name, with no trailing space.
        return new OutgoingMessage("quests/turnIn", "system.script",
            picks.Length == 0 ? quest.Name : $"{quest.Name} {picks}");
    }

    /// <summary>
    /// Apply the server's answer if it belongs to the in-flight turn-in;
    /// true on success, otherwise the reason is kept in Refusal.
    /// </summary>
    public bool Apply(QuestTurnInReply reply)
    {
        // An answer for another quest, or one arriving when nothing is in flight, is ignored and
        // changes nothing.
        if (!_reply.Matches(reply.Quest)) return false;
        _reply.Complete();
        // A refusal still ends the wait, so the player can adjust picks and send again.
        Refusal = reply.Ok ? "" : reply.Reason;
        return reply.Ok;
    }
}
