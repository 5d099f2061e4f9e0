using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>
/// The chat log behind the chat panel: one line list per tab, the shown tab, unread marks, and
/// each tab's scroll offset in display rows (0 is the live end). Server chat subjects arrive
/// through <see cref="Ingest"/>, which routes each into its tab. Scroll, ScrollToLive and Clear act
/// on the shown tab.
/// </summary>
public sealed class ChatModel
{
    private sealed class Channel
    {
        public List<ChatLine> Lines { get; } = [];
        public long Revision { get; set; }
        public int Scroll { get; set; }
        public bool Unread { get; set; }
    }

    private const string TellsYou = " tells you \"";
    private const string YouTell = "* You tell ";

    private readonly Dictionary<ChatTab, Channel> _channels =
        Enum.GetValues<ChatTab>().ToDictionary(tab => tab, _ => new Channel());
    private int _visibleLines = 1;
    private Func<ChatLine, int> _rowCount = _ => 1;

    /// <summary>Starts on Local, where speech and whispers land.</summary>
    public ChatTab Active { get; private set; } = ChatTab.Local;

    /// <summary>Lines across every tab; a rise means a line arrived.</summary>
    public int TotalLines { get; private set; }

    public IReadOnlyList<ChatLine> Lines(ChatTab tab) => _channels[tab].Lines;

    /// <summary>Bumped once per appended line and once per clear, so a reader can tell growth from a rewrite.</summary>
    public long RevisionOf(ChatTab tab) => _channels[tab].Revision;

    public int ScrollOf(ChatTab tab) => _channels[tab].Scroll;

    public bool HasUnread(ChatTab tab) => _channels[tab].Unread;

    public void SetActive(ChatTab tab)
    {
        Active = tab;
        _channels[tab].Unread = false;
    }

    /// <summary>A line for a tab that is not shown marks that tab unread.</summary>
    public void Append(ChatTab tab, ChatLine line)
    {
        var channel = _channels[tab];
        channel.Lines.Add(line);
        channel.Revision++;
        channel.Unread |= tab != Active;
        TotalLines++;
    }

    /// <summary>The panel's window: how many rows it shows and how many rows a line wraps to.</summary>
    public void SetViewport(int visibleLines, Func<ChatLine, int> rowCount)
    {
        _visibleLines = visibleLines;
        _rowCount = rowCount;
    }

    /// <summary>A positive delta moves back into older rows; the offset stays between the live end
    /// and the oldest full window.</summary>
    public void Scroll(int delta)
    {
        var channel = _channels[Active];
        var rows = channel.Lines.Sum(_rowCount);
        channel.Scroll = Math.Clamp(channel.Scroll + delta, 0, Math.Max(0, rows - _visibleLines));
    }

    public void ScrollToLive() => _channels[Active].Scroll = 0;

    public void Clear()
    {
        var channel = _channels[Active];
        channel.Scroll = 0;
        if (channel.Lines.Count == 0) return;
        TotalLines -= channel.Lines.Count;
        channel.Lines.Clear();
        channel.Revision++;
    }

    /// <summary>
    /// Files a server chat message under its tab; other subjects are ignored. Broadcast and GLDCHT
    /// carry an optional <c>colour&lt;</c> prefix. A Broadcast whisper (<c>&gt; Name tells you "…"</c>
    /// or <c>* You tell Name "…"</c>) or speech (<c>Name says "…"</c>) is Local, any other
    /// Broadcast is Global; NPC speech is Local, guild chat Guild, and server notices (sqa, signs,
    /// mailbox and adventure book replies) System.
    /// </summary>
    public void Ingest(string subject, string content)
    {
        switch (subject)
        {
            case "Broadcast":
                var (color, text) = ChatWire.ParseBroadcast(content);
                var partner = WhisperPartner(text);
                Append(partner is not null || ChatWire.ParseSpeech(text) is not null ? ChatTab.Local : ChatTab.Global,
                    new ChatLine(color, text, partner));
                break;
            case "GLDCHT":
                var (guildColor, guildText) = ChatWire.ParseBroadcast(content);
                Append(ChatTab.Guild, new ChatLine(guildColor, guildText));
                break;
            case "NPCText":
                Append(ChatTab.Local, new ChatLine(ChatWire.DefaultColor, content));
                break;
            case "sqa" or "SignText" or "MailboxText" or "AdventureBookText":
                Append(ChatTab.System, new ChatLine(ChatWire.DefaultColor, content));
                break;
        }
    }

    /// <summary>The other party of a whisper line, or null for anything else.</summary>
    private static string? WhisperPartner(string text)
    {
        if (text.StartsWith("> ", StringComparison.Ordinal))
        {
            var end = text.IndexOf(TellsYou, StringComparison.Ordinal);
            return end > 2 ? text[2..end] : null;
        }
        if (!text.StartsWith(YouTell, StringComparison.Ordinal)) return null;
        var quote = text.IndexOf(" \"", YouTell.Length, StringComparison.Ordinal);
        return quote > YouTell.Length ? text[YouTell.Length..quote] : null;
    }
}
