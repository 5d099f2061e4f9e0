using ObleFen.Net.Session;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace ObleFen.Game.Ui;

// The chat panel: a block above the viewport's bottom-left corner — its own frame, then a tab strip
// (System / Local / Global / Guild / Battle, the active tab highlighted), the active channel's messages
// with a private-message sender drawn in purple, a one-row input box, and a scrollbar down its right edge
// when the channel is longer than six rows. Enter opens typing and sends, Esc cancels, /clear empties the
// log, a /pm or /tell <name> <message> line whispers; PageUp / PageDown scroll the active log and the
// mouse wheel does too while hovering the panel. While typing, the typed characters are fed in via
// OnTextInput.
public sealed class ChatPanel
{
    // The gap kept between the block's bottom edge and the viewport's bottom edge.
    internal const int BottomMargin = 6;

    const int Left = 4;
    public const int Bottom = 762;
    internal const int PanelWidth = 460;
    internal const int PanelHeight = 122;

    // The log shows this many rows; a channel longer than that scrolls through a scrollbar.
    const int VisibleLines = 6;
    const int LineHeight = 14;
    const int TabH = 18;
    const int InputH = 16;
    const int MaxInput = 90;
    // Prose inside the panel, clear of the scrollbar down its right edge.
    const int TextWidth = PanelWidth - 6 - 6 - 6;

    // Each tab's slot across the tab strip.
    const int TabW = 92;

    static readonly (ChatTab Tab, string Label)[] Tabs = [(ChatTab.System, "System"), (ChatTab.Local, "Local"), (ChatTab.Global, "Global"), (ChatTab.Guild, "Guild"), (ChatTab.Battle, "Battle")];

    // How long the panel stays revealed after a new line arrives.
    const int NewMsgHoldFrames = 150;

    static readonly Color DmPurple = new(190, 140, 235);

    readonly UiContext _ui;
    readonly ChatLayoutCache _layout;
    readonly Func<ChatLine, int> _rowCount;
    // The panel's reveal — held while the cursor is over the panel or the player is typing.
    readonly HudFade _fade = new();

    string _input = "";

    // The input row drawn with a leading "> " cue folded into its string, so the per-frame draw path never
    // concatenates — it only changes when the input itself does.
    string _inputLine = "> ";

    // The channels' total, a frame ago — a rise is a new line.
    int _lastTotal = -1;

    /// <summary>
    /// The real panel measures with the UI font at scale 1.
    /// </summary>
    public ChatPanel(UiContext ui) : this(ui, text => ui.Font.Measure(text, 1)) { }

    // The same panel over an arbitrary measure — wrapping needs only the measure, so tests can drive the
    // whole wrap/window/scroll path with a deterministic fake.
    public ChatPanel(UiContext ui, Func<string, int> measure)
    {
        _ui = ui;
        _layout = new ChatLayoutCache(measure, TextWidth);
        // Bound once here, so the per-frame SetViewport calls pass the same delegate instead of
        // building a new one each frame.
        _rowCount = _layout.CountRows;
    }

    public bool Typing { get; private set; }

    // The channel's live rows, trimmed to the scroll window.
    public IReadOnlyList<ChatRow> VisibleRows(ChatModel chat) => ChatLayout.Window(_layout.RowsOf(chat.Active), chat.ScrollOf(chat.Active), VisibleLines);

    // Each visible row with its top-left point (inside the block). The block is the one `Bounds` gives,
    // unless one is passed.
    public IReadOnlyList<(ChatRow Row, Point At)> VisibleText(ChatModel chat, int bottom) => VisibleText(chat, Bounds(bottom));

    public IReadOnlyList<(ChatRow Row, Point At)> VisibleText(ChatModel chat, Rectangle block)
    {
        // One row per LineHeight, starting at the log's top edge and growing downward.
        var log = LogBounds(block);
        IReadOnlyList<ChatRow> rows = VisibleRows(chat);
        var laid = new List<(ChatRow Row, Point At)>(rows.Count);
        for (int index = 0; index < rows.Count; index++)
        {
            laid.Add((rows[index], new Point(log.X, log.Y + index * LineHeight)));
        }

        return laid;
    }

    // The log area (below the tab strip) and the input row, within the block — derived from whichever
    // block they are laid out in.
    public static Rectangle LogBounds(int bottom) => LogBounds(Bounds(bottom));

    /// <summary>
    /// With a block at y 640 the log starts at 640 + 2 + 18 + 2 = 662 and is 6 * 14 + 2 = 86 high.
    /// </summary>
    public static Rectangle LogBounds(Rectangle block) => new(block.X + 6, block.Y + 2 + TabH + 2, TextWidth, VisibleLines * LineHeight + 2);

    public static Point InputPosition(int bottom) => InputPosition(Bounds(bottom));

    /// <summary>
    /// The input row takes the block's bottom 16 pixels.
    /// </summary>
    public static Point InputPosition(Rectangle block) => new(block.X + 6, block.Bottom - InputH);

    // Pull whatever the feed has recorded since last frame into the pre-wrapped rows, without reading a key —
    // called on the waiting frames too, so arriving lines are wrapped by the time the chat next draws.
    public void Refresh(ChatModel chat)
    {
        chat.SetViewport(VisibleLines, _rowCount);
        _layout.Update(chat);
    }

    // Opens typing with the given text already in the buffer, cut to the input's limit.
    public void BeginInput(string prefill)
    {
        Typing = true;
        // Prefill longer than 90 characters keeps its first 90, the same limit OnTextInput keeps.
        _input = prefill.Length <= MaxInput ? prefill : prefill[..MaxInput];
        RefreshInputLine();
    }

    // The pointer is over this panel this frame.
    public bool Hovering { get; private set; }

    public IReadOnlyList<OutgoingMessage> Update(KeyTracker keys, PointerTracker pointer, ChatModel chat, int bottom) => Update(keys, pointer, chat, Bounds(bottom));

    public IReadOnlyList<OutgoingMessage> Update(KeyTracker keys, PointerTracker pointer, ChatModel chat, Rectangle block)
    {
        Hovering = pointer.Inside && block.Contains(pointer.X, pointer.Y);
        chat.SetViewport(VisibleLines, _rowCount);

        // A rise in the total is a new line, which holds the panel revealed for a while.
        int total = chat.TotalLines;
        // _lastTotal starts at -1, so the history already present on the first frame never counts
        // as new and does not reveal the panel.
        bool grew = _lastTotal >= 0 && total > _lastTotal;
        _lastTotal = total;

        _fade.Tick(Hovering || Typing, grew ? NewMsgHoldFrames : 0);

        // A tab is always clickable, typing or not. The scroll belongs to the channel —
        // `ChatModel` remembers each one's.
        if (pointer.Clicked)
        {
            ChatTab? tab = TabAt(pointer.X, pointer.Y, block);
            if (tab is ChatTab picked)
            {
                chat.SetActive(picked);
            }
        }

        // The mouse wheel belongs to the panel only while hovering it.
        if (Hovering && pointer.ScrollDelta != 0)
        {
            chat.Scroll(pointer.ScrollDelta);
        }

        // PageUp and PageDown scroll by five lines, only while not typing.
        if (!Typing)
        {
            // PageUp passes +5, so a positive scroll moves back into older lines, the same sign
            // the wheel delta is passed with.
            if (keys.Pressed(Keys.PageUp)) chat.Scroll(5);
            if (keys.Pressed(Keys.PageDown)) chat.Scroll(-5);
        }

        IReadOnlyList<OutgoingMessage> sent = HandleTyping(keys, chat);

        // Anything the scroll or a send changed lands the same frame the key did.
        _layout.Update(chat);

        return sent;
    }

    IReadOnlyList<OutgoingMessage> HandleTyping(KeyTracker keys, ChatModel chat)
    {
        if (!Typing)
        {
            if (keys.Pressed(Keys.Enter))
            {
                // Returns before the send check, so the Enter that opens typing never also sends.
                Typing = true;
            }

            return [];
        }

        // Esc cancels without sending; Enter sends, drops the draft, and falls back to the
        // unfocused panel.
        if (keys.Pressed(Keys.Escape))
        {
            CloseTyping();
            return [];
        }

        if (!keys.Pressed(Keys.Enter))
        {
            return [];
        }

        // Read before CloseTyping, which empties the buffer.
        string trimmed = _input.Trim();
        CloseTyping();

        if (trimmed.Length == 0)
        {
            return [];
        }

        // Sending returns the log to its live end.
        chat.ScrollToLive();

        // /clear is matched case-insensitively and clears the log locally. Nothing is sent.
        if (trimmed.Equals("/clear", StringComparison.OrdinalIgnoreCase))
        {
            chat.Clear();
            return [];
        }

        return Parse(trimmed) is OutgoingMessage outgoing ? [outgoing] : [];
    }

    public void OnTextInput(char character)
    {
        if (!Typing)
        {
            return;
        }

        // Backspace arrives as the '\b' character. On an empty buffer it does nothing.
        if (character == '\b')
        {
            if (_input.Length > 0)
            {
                _input = _input[..^1];
                RefreshInputLine();
            }
            return;
        }

        // Other control characters are dropped, and input stops growing at 90 characters.
        if (!char.IsControl(character) && _input.Length < MaxInput)
        {
            _input += character;
            RefreshInputLine();
        }
    }

    // The input row's shown text — the "> " cue folded in once here rather than rebuilt for the draw.
    void RefreshInputLine() => _inputLine = "> " + _input;

    // Back to the unfocused panel this same frame, with the draft dropped.
    void CloseTyping()
    {
        Typing = false;
        _input = "";
        _inputLine = "> ";
    }

    public void Draw(SpriteBatch batch, ChatModel chat, int bottom) => Draw(batch, chat, Bounds(bottom));

    public void Draw(SpriteBatch batch, ChatModel chat, Rectangle block) => Draw(new SpriteBatchUiCanvas(_ui, batch), chat, block);

    // A 9-sliced panel frame, a log inset running up under the tab strip, the input box's focus/non-focus
    // 9-slice, the tabs, the log's lines, and a scrollbar when the channel is longer than the visible window.
    // The frame pieces fade with the chrome alpha, the text with the content alpha.
    public void Draw(IUiCanvas canvas, ChatModel chat, Rectangle block)
    {
        // The frame and the text fade on separate curves through the same reveal.
        float chrome = _fade.Alpha(HudFade.ChromeIdle);
        float content = _fade.Alpha(HudFade.ContentIdle);

        canvas.DrawNineSlice("ui.panel", block, Color.White * chrome);

        Rectangle log = LogBounds(block);
        // Starts 2 pixels above the log so the inset runs up under the tab strip.
        canvas.DrawNineSlice("ui.inset", new Rectangle(block.X + 2, log.Y - 2, block.Width - 4, log.Height + 2), Color.White * chrome);

        Point inputAt = InputPosition(block);
        // Spans the block's width from 2 pixels below the input text to the block's bottom, 14
        // pixels high.
        var inputFrame = new Rectangle(block.X, inputAt.Y + 2, block.Width, block.Bottom - inputAt.Y - 2);
        canvas.DrawNineSlice(Typing ? "ui.input.focus" : "ui.input.normal", inputFrame, Color.White * chrome);

        DrawTabs(canvas, chat, block, chrome, content);

        IReadOnlyList<ChatRow> rows = _layout.RowsOf(chat.Active);
        DrawLog(canvas, chat, rows, block, content);
        DrawScrollbar(canvas, chat, rows.Count, block, chrome);

        if (Typing)
        {
            TextField.DrawValue(canvas, _ui.Font, new Rectangle(inputAt.X, inputAt.Y, TextWidth, _ui.Font.LineHeight), _inputLine, true, Color.White * content);
        }
        else
        {
            canvas.TextShadowedClipped("Enter to chat", inputAt.X, inputAt.Y, UiChrome.Muted, content, block);
        }
    }

    // A tab's label, with a " *" marker when its channel has unread lines.
    public static string TabLabel(ChatModel chat, ChatTab tab) => Tabs.First(entry => entry.Tab == tab).Label + (chat.HasUnread(tab) ? " *" : "");

    // The tab strip runs edge to edge across the panel's top, with each tab drawn on top at its own slot.
    void DrawTabs(IUiCanvas canvas, ChatModel chat, Rectangle block, float chrome, float content)
    {
        canvas.DrawNineSlice("ui.tab_strip", new Rectangle(block.X, block.Y + 2, block.Width, TabH), Color.White * chrome);

        for (int index = 0; index < Tabs.Length; index++)
        {
            // Five 92-wide slots fill the 460-wide panel exactly. Each tab is drawn 91 wide,
            // leaving a 1-pixel gap.
            var tabBounds = new Rectangle(block.X + (index * TabW), block.Y + 2, TabW - 1, TabH);
            bool active = Tabs[index].Tab == chat.Active;
            canvas.DrawNineSlice(active ? "ui.tab.active" : "ui.tab.inactive", tabBounds, Color.White * chrome);
            string label = TabLabel(chat, Tabs[index].Tab);
            canvas.TextShadowed(label, tabBounds.Center.X - (_ui.Theme.Font.Measure(label, 1) / 2), tabBounds.Y + 5, active ? Color.White : UiChrome.Muted, content);
        }
    }

    // The visible rows of the active channel, or a placeholder line when it is empty.
    void DrawLog(IUiCanvas canvas, ChatModel chat, IReadOnlyList<ChatRow> rows, Rectangle block, float content)
    {
        Rectangle log = LogBounds(block);

        if (rows.Count == 0)
        {
            canvas.TextShadowedClipped(PlaceholderFor(chat.Active), log.X, log.Y + 2, UiChrome.Muted, content, log);
            return;
        }

        foreach ((ChatRow row, Point at) in VisibleText(chat, block))
        {
            DrawLine(canvas, row, at.X, at.Y, content, log);
        }
    }

    // A channel's proportional thumb down the panel's right edge, drawn only when it has more lines than
    // the visible window.
    void DrawScrollbar(IUiCanvas canvas, ChatModel chat, int total, Rectangle block, float chrome)
    {
        if (total <= VisibleLines)
        {
            return;
        }

        const int Width = 6;
        int trackHeight = VisibleLines * LineHeight;
        var track = new Rectangle(block.Right - Width - 2, LogBounds(block).Y, Width, trackHeight);
        canvas.DrawNineSlice("ui.scrollbar.track", track, Color.White * chrome);

        int maxScroll = total - VisibleLines;
        int scroll = Math.Clamp(chat.ScrollOf(chat.Active), 0, maxScroll);
        // The track is 6 * 14 = 84 high. With 12 rows the thumb is 84 * 6 / 12 = 42. It is never
        // shorter than one row, 14.
        int size = Math.Max(LineHeight, trackHeight * VisibleLines / total);
        // Scroll 0 is the live end, so the thumb sits at the bottom. With 12 rows and scroll 3 it
        // sits 42 * 0.5 = 21 below the track top. maxScroll is at least 1 here, so the division is
        // defined.
        int top = track.Y + (int)((trackHeight - size) * (1f - scroll / (float)maxScroll));
        canvas.DrawNineSlice("ui.scrollbar.thumb", new Rectangle(track.X, top, Width, size), Color.White * chrome);
    }

    // One row, with a private message's sender span drawn in purple.
    void DrawLine(IUiCanvas canvas, ChatRow row, int x, int y, float content, Rectangle bounds)
    {
        (int senderStart, int senderLength) = row.SenderRange;
        Color bodyColor = row.BodyColor;

        if (senderLength == 0)
        {
            canvas.TextShadowedClipped(row.Text, x, y, bodyColor, content, bounds);
            return;
        }

        // The before, sender and rest pieces are drawn at the offsets settled into the row, so
        // nothing is measured here.
        string sender = row.Text.Substring(senderStart, senderLength);
        string before = row.Text[..senderStart];
        string rest = row.Text[(senderStart + senderLength)..];

        canvas.TextShadowedClipped(before, x, y, bodyColor, content, bounds);
        int senderX = x + row.SenderOffset;
        canvas.TextShadowedClipped(sender, senderX, y, DmPurple, content, bounds);
        senderX = x + row.AfterSenderOffset;
        canvas.TextShadowedClipped(rest, senderX, y, bodyColor, content, bounds);
    }

    // The line a channel shows when it has nothing to say.
    static string PlaceholderFor(ChatTab tab) => tab switch
    {
        ChatTab.Battle => "Battle messages will appear here.",
        ChatTab.Global => "No global messages yet.",
        ChatTab.Guild => "No guild messages yet.",
        _ => "No messages yet.",
    };

    // The same block `Draw` paints, with its bottom edge at the given y.
    public static Rectangle Bounds(int bottom) => new(Left, bottom - PanelHeight, PanelWidth, PanelHeight);

    static ChatTab? TabAt(int px, int py, Rectangle block)
    {
        // Only a click inside the 18-pixel strip starting 2 below the block's top picks a tab.
        if (!block.Contains(px, py) || py < block.Y + 2 || py >= block.Y + 2 + TabH)
        {
            return null;
        }

        // The slot comes from x alone, so a click on a tab's 1-pixel gap still picks that tab.
        int index = (px - block.X) / TabW;
        return index >= 0 && index < Tabs.Length ? Tabs[index].Tab : null;
    }

    // A `/pm` or `/tell` line is a whisper — a name, a space, and a message — and bare text speaks aloud
    // verbatim; any other `/` line sends nothing.
    static OutgoingMessage? Parse(string text)
    {
        if (text.StartsWith("/pm ", StringComparison.OrdinalIgnoreCase) || text.StartsWith("/tell ", StringComparison.OrdinalIgnoreCase))
        {
            // Takes everything after the first space, with extra spaces skipped. "/tell ab hi
            // there" gives the name "ab" and the message "hi there".
            string rest = text[(text.IndexOf(' ', StringComparison.Ordinal) + 1)..].TrimStart();
            int space = rest.IndexOf(' ', StringComparison.Ordinal);
            // A name with no message after it has no space, so it sends nothing. The line was
            // trimmed before this, so the message is never empty.
            return space <= 0 ? null : WorldFlow.BuildTell(rest[..space], rest[(space + 1)..]);
        }

        // Plain text is sent as speech exactly as trimmed. Any other slash line is dropped.
        return text.StartsWith('/') ? null : WorldFlow.BuildSay(text);
    }
}
