using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>Quest turn-in dialogues for <see cref="WorldFlow"/>.</summary>
public sealed class QuestTurnInFeature : ServerWindowState<QuestTurnInDialogue>, IServerWindowFeature
{
    /// <summary>
    /// The notice is kept as separate window state, so it outlives the closed dialogue.
    /// </summary>
    public ServerWindowState<string> Notice { get; } = new();

    /// <summary>Leave a map's frame: close an open question, then the notice.</summary>
    public void LeaveMap()
    {
        // The question is closed first, then the notice.
        Close();
        DismissNotice();
    }

    /// <summary>Dismiss the standing turn-in notice.</summary>
    public void DismissNotice() => Notice.ClearSnapshot();

    /// <summary>
    /// With no dialogue open, nothing counts as pending.
    /// </summary>
    public override bool Pending => Snapshot?.Pending ?? false;

    public override void Close() => ClearSnapshot();

    public IReadOnlyList<OutgoingMessage> Handle(string subject, string content)
    {
        switch (subject)
        {
            // A turn-in question replaces any standing notice outright.
            case "QuestTurnIn":
                Push(new QuestTurnInDialogue(QuestTurnIn.Parse(content)));
                Notice.ClearSnapshot();
                break;

            // The turn-in's answer: success closes the questioner and leaves
            // the server's message as a standing notice; a refusal keeps
            // the questioner open with the reason (set by the dialogue).
            case "quests/turnIn" when QuestTurnInReply.Parse(content) is { } reply:
                // Apply returns false for an unmatched answer or a refusal, and in both cases the
                // dialogue stays open.
                if (Snapshot is { } dialog && dialog.Apply(reply))
                {
                    Close();
                    // An empty success message leaves no notice.
                    if (reply.Message.Length > 0) Notice.Push(reply.Message);
                }
                break;
        }
        // Incoming turn-in traffic never produces outgoing messages.
        return [];
    }
}
