using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>One map's pending quest offer: one per session, at most one in
/// flight, and Accept refuses while one is. Leaving the map dismisses
/// it without refusing the quest.</summary>
public sealed class QuestOfferFeature : ServerWindowState<IReadOnlyList<OfferedQuest>>, IServerWindowFeature
{
    public string Refusal { get; private set; } = "";
    public string RefusalQuest { get; private set; } = "";

    /// <summary>Leaving the map withdraws the offer: no reply sent, never a
    /// refusal.</summary>
    public void LeaveMap() => Close();

    /// <returns>The accept line, or null when Accept is refused.</returns>
    public OutgoingMessage? Accept(string quest)
    {
        // The quest name is the reply key, so only an accept reply naming that quest settles it.
        if (!Reply.TryBegin(quest)) return null;
        Refusal = "";
        RefusalQuest = "";
        return new OutgoingMessage("quests/accept", "system.script", quest);
    }

    public override void Close()
    {
        ClearSnapshot();
        Refusal = "";
        RefusalQuest = "";
        // Closing also frees the pending reply, so a late reply for an earlier Accept no longer
        // matches and is ignored.
        Reply.Complete();
    }

    public IReadOnlyList<OutgoingMessage> Handle(string subject, string content)
    {
        if (subject == "QuestOffer")
        {
            // A new offer first clears the old one, any refusal and any pending accept.
            Close();
            Push(QuestOffer.Parse(content));
        }
        else if (subject == "quests/accept" &&
                 QuestAcceptReply.Parse(content) is { } reply &&
                 Reply.Matches(reply.Quest))
        {
            // On acceptance the offer closes. On refusal it stays open with the reason recorded,
            // and another Accept is allowed.
            if (reply.Ok) Close();
            else
            {
                Refusal = reply.Reason;
                RefusalQuest = reply.Quest;
                Reply.Complete();
            }
        }
        return [];
    }
}
