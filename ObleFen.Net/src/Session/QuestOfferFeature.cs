using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>One territory's pending quest offer (§4.8): one per session, at most one in
/// flight, and the Take call refuses while one is (§12.14). Leaving the territory dismisses
/// it without refusing the quest.</summary>
public sealed class QuestOfferFeature : ServerWindowState<IReadOnlyList<OfferedQuest>>, IServerWindowFeature
{
    public string Refusal { get; private set; } = "";
    public string RefusalQuest { get; private set; } = "";

    /// <summary>Leaving the territory withdraws the offer (§4.8): no reply sent, never a
    /// refusal.</summary>
    public void LeaveMap() => Close();

    /// <returns>The accept line, or null when the Take call is refused.</returns>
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
        // Closing also frees the pending reply, so a late reply for an earlier Take no longer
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
            // and another Take is allowed.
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
