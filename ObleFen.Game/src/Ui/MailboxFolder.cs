namespace ObleFen.Game.Ui;

/// <summary>Which stored-mail page the letters view is on — the bookmark pair at the letters cover's right edge
/// (InboxView.hasBookMark / EmistView.hasBookMark2). A letter belongs to exactly one folder, by who it is
/// with: the sent page holds every letter from another player (the contact is the recipient, "To:"), the inbox every letter from the
/// system, an NPC or you ("From:").</summary>
public enum MailboxFolder
{
    /// <summary>system/NPC/own letters — palace.swf MG.InboxView.</summary>
    Inbox,
    /// <summary>letters exchanged with another player, reply composer — palace.swf MG.EmistView.AddMailView.</summary>
    Sent,
}
