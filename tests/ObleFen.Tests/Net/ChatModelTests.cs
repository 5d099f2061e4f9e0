/*
 * Tests ChatModel. Server messages go to tabs by message name, with a colour number before '<' and
 * the sender taken from the text. It also covers unread marks, scrolling bounded by the wrapped
 * rows of the shown tab, and Clear raising the tab's revision.
 */
using ObleFen.Net.Session;
using Xunit;

namespace ObleFen.Tests.Net;

public sealed class ChatModelTests
{
    [Fact]
    public void ServerChatLandsInItsTabAndMarksItUnread()
    {
        var chat = new ChatModel();
        chat.Ingest("Broadcast", "255<Bram says \"ready\"");
        chat.Ingest("Broadcast", "133<> Elara tells you \"heal me!\"");
        chat.Ingest("Broadcast", "211<Warden broadcasts \"restart in 5m\"");
        chat.Ingest("GLDCHT", "*** Aldric joined the guild!");
        chat.Ingest("sqa", "* You can't move there!");
        // ImHere is not chat, so only five of the six messages become lines.
        chat.Ingest("ImHere", "MaleGBod:272:192");

        Assert.Equal(ChatTab.Local, chat.Active);
        Assert.Equal(["Bram says \"ready\"", "> Elara tells you \"heal me!\""], chat.Lines(ChatTab.Local).Select(l => l.Text));
        Assert.Equal(("Elara", 133), (chat.Lines(ChatTab.Local)[1].Sender, chat.Lines(ChatTab.Local)[1].Color));
        // The Warden broadcast goes to Global, GLDCHT to Guild and sqa to System.
        Assert.Single(chat.Lines(ChatTab.Global));
        Assert.Single(chat.Lines(ChatTab.Guild));
        Assert.Single(chat.Lines(ChatTab.System));
        Assert.Equal(5, chat.TotalLines);
        // Local is the active tab, so it never shows as unread. Switching to a tab clears its
        // mark.
        Assert.False(chat.HasUnread(ChatTab.Local));
        Assert.True(chat.HasUnread(ChatTab.Guild));
        chat.SetActive(ChatTab.Guild);
        Assert.False(chat.HasUnread(ChatTab.Guild));
    }

    [Fact]
    public void ScrollStaysWithinTheWrappedRowsOfTheShownTab()
    {
        var chat = new ChatModel();
        for (var i = 0; i < 5; i++) chat.Append(ChatTab.Local, new ChatLine(255, "line " + i));
        // Five lines wrapping to 2 rows each give 10 rows. With a 6-row viewport the scroll can go
        // at most 10 − 6 = 4, so Scroll(100) is clamped to 4.
        chat.SetViewport(6, _ => 2);
        chat.Scroll(100);
        Assert.Equal(4, chat.ScrollOf(ChatTab.Local));
        chat.Scroll(-1);
        Assert.Equal(3, chat.ScrollOf(ChatTab.Local));
        chat.ScrollToLive();
        Assert.Equal(0, chat.ScrollOf(ChatTab.Local));

        var revision = chat.RevisionOf(ChatTab.Local);
        chat.Clear();
        Assert.Empty(chat.Lines(ChatTab.Local));
        // Clear empties the tab, sets the total to zero and raises the revision by exactly one.
        Assert.Equal((0, revision + 1), (chat.TotalLines, chat.RevisionOf(ChatTab.Local)));
    }
}
