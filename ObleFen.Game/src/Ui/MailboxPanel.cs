/*
 * Runs a mailbox window that switches between a folder list, a letter reader and a composer, and
 * hands claim or send commands back to the caller. Update first syncs with the flow: a new session
 * version resets to the Inbox, and a new inbox list instance refreshes MailboxModel and re-wraps
 * the open letter. It then handles window-level clicks and Escape and passes the rest to the
 * handler for the current mode. Wrapped body and status rows are cached with their scroll offsets,
 * so Draw only slices them. Compose fields are plain strings edited through OnTextInput, and the
 * attachment is an index into attachable names rebuilt on every Update.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

/// <summary>Mailbox window: folders, letter view, compose and attachments.</summary>
public sealed class MailboxPanel(UiContext ui) : IKeyboardTarget
{
    /// <summary>
    /// Used only in the composer's fee line; the send command built in UpdateCompose does not carry
    /// it.
    /// </summary>
    const int MailFee = 10;
    /// <summary>
    /// Keys the panel claims while open, passed with the "mailbox" bindings so BoundKeys and
    /// KeysForFrame report them as owned.
    /// </summary>
    static readonly IReadOnlySet<Keys> FixedKeys = FrozenSet.ToFrozenSet((Keys[])
        [Keys.Escape, Keys.Enter, Keys.Tab, Keys.Up, Keys.Down, Keys.Left,
         Keys.Right, Keys.Back, Keys.PageUp, Keys.PageDown]);
    readonly UiContext _ui = ui;
    /// <summary>
    /// With no UiContext a default InputMap is used, so binding lookups and labels still work.
    /// </summary>
    readonly InputMap _bindings = ui?.Settings.Keybinds ?? new();
    public IReadOnlySet<Keys> BoundKeys => _bindings.OwnedKeys("mailbox", FixedKeys);

    public IReadOnlySet<Keys> KeysForFrame(KeyTracker keys)
        => _bindings.OwnedKeys("mailbox", FixedKeys, keys);

    public MailboxModel Model { get; } = new();
    public MailboxLayout Layout { get; } = new();
    public WindowTitleBar TitleChrome => Layout.Chrome;

    /// <summary>
    /// (-1, -1) is the same value Update stores when the pointer is outside the panel.
    /// </summary>
    public void ClearHover() => _mouse = new(-1, -1);
    Point _mouse = new(-1, -1);
    Mode _mode = Mode.List;

    /// <summary>
    /// Compared by reference, so only a different list instance from the flow triggers
    /// Model.Refresh. Setting it to null forces a refresh on the next Update.
    /// </summary>
    object? _lastInbox;
    /// <summary>
    /// When the flow's MailboxSessionVersion differs from this, Update returns to the Inbox list
    /// and drops _lastInbox.
    /// </summary>
    long _sessionVersion;
    /// <summary>
    /// Index into Model.Rows of the topmost visible list row, kept within 0..Rows.Count -
    /// VisibleRows.
    /// </summary>
    int _firstRow;
    /// <summary>
    /// These indices must match the order of Layout.Field rectangles and the label and value arrays
    /// in DrawCompose. TotalFields is the modulus for focus wrapping.
    /// </summary>
    const int FieldTo = 0, FieldSubject = 1, FieldBody = 2, FieldItem = 3,
        FieldCount = 4, FieldGold = 5, TotalFields = 6;

    // Read-pane state.
    int _bodyScroll;
    /// <summary>
    /// The letter _bodyRows were wrapped for; PrepareLetter skips re-wrapping while this same
    /// instance stays open.
    /// </summary>
    MailMessage? _bodyMail;
    List<WrappedTextRow> _bodyRows = [];
    /// <summary>
    /// Index of the first attachment cell shown, scrolled by the wheel over the attachment zone.
    /// </summary>
    int _attachmentFirst;
    string _statusMessage = "";
    /// <summary>
    /// Width the status rows were wrapped at; a layout width change forces a re-wrap.
    /// </summary>
    int _statusWidth;
    int _statusScroll;
    List<WrappedTextRow> _statusRows = [];

    // Compose state. Item is an index into the character's attachable names.
    int _focus;
    string _to = "", _subject = "", _body = "", _count = "1", _gold = "0";
    /// <summary>
    /// -1 means no item. Any other value indexes _attachables, and ChosenItem treats an
    /// out-of-range index as no item.
    /// </summary>
    int _itemIndex = -1;
    string[] _attachables = [];
    /// <summary>The attachable name the item index points at, or null for no item.</summary>
    string? ChosenItem => _itemIndex >= 0 && _itemIndex < _attachables.Length ? _attachables[_itemIndex] : null;

    /// <summary>
    /// Integer division drops a partial line. For example, a 170 px body with 16 px lines gives 10
    /// rows. 16 is the fallback when there is no UiContext.
    /// </summary>
    int BodyVisibleRows => Layout.Body.Height / (_ui?.Font.LineHeight ?? 16);
    int StatusVisibleRows => Layout.Message.Height / (_ui?.Font.LineHeight ?? 16);

    /// <summary>
    /// Text input counts as focused only in compose mode; OnTextInput also ignores characters in
    /// other modes.
    /// </summary>
    public bool TextFocused => IsComposing;
    public bool IsComposing => _mode == Mode.Compose;

    public Rectangle Bounds => Layout.Bounds;

    /// <summary>Bounds of the composer's item field.</summary>
    public Rectangle AttachmentBounds => Layout.Field(FieldItem);

    /// <summary>Put an inventory item into the composer's attachment field.</summary>
    public void AttachFromInventory(WorldFlow flow, int slot)
    {
        // Ignored outside compose mode and for slots beyond the inventory name list.
        if (!IsComposing || slot < 0 || slot >= flow.InventoryNames.Count) return;
        _attachables = AttachableNames(flow);
        // Empty names, names starting "W-" and duplicates are not in _attachables. An index
        // therefore picks a name, not a slot, and a slot whose name is absent is ignored.
        int index = System.Array.IndexOf(_attachables, flow.InventoryNames[slot]);
        if (index < 0) return;
        _itemIndex = index;
        // The quantity becomes the whole stack in that slot; for example, a slot counting 12 gives
        // "12". Focus moves to the item field so Left/Right keep cycling from there.
        _count = flow.InventoryCounts[slot].ToString(CultureInfo.InvariantCulture);
        _focus = FieldItem;
    }

    /// <summary>Backpack names you can mail; names prefixed "W-" are left out.</summary>
    static string[] AttachableNames(WorldFlow flow)
        => flow.InventoryNames.Where(n => n.Length > 0 && !n.StartsWith("W-", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>Returns any server commands the panel wants to send (claim/send mail).</summary>
    public IReadOnlyList<OutgoingMessage> Update(KeyTracker keys, WorldFlow flow)
        => Update(keys, default, flow);

    /// <summary>
    /// Runs once per frame. Any early return consumes that frame's input. The result is empty
    /// except for one claim or send message.
    /// </summary>
    public IReadOnlyList<OutgoingMessage> Update(KeyTracker keys, PointerTracker pointer, WorldFlow flow)
    {
        IReadOnlyList<MailMessage>? inbox = flow.Inbox;
        // A null inbox means the window is not showing, so no state changes.
        if (inbox is null) return [];
        // A new mailbox session discards the open letter and folder position and forces a model
        // refresh below.
        if (_sessionVersion != flow.MailboxSessionVersion)
        {
            _sessionVersion = flow.MailboxSessionVersion;
            ResetFolder(MailboxFolder.Inbox);
            _lastInbox = null;
        }

        // Runs only when the flow supplies a new inbox list, so Model.Refresh is not repeated
        // every frame.
        if (!ReferenceEquals(inbox, _lastInbox))
        {
            _lastInbox = inbox;
            Model.Refresh(inbox, flow.Sent);
            if (_mode == Mode.Read)
            {
                // If the refresh removed the open letter, the panel falls back to the list;
                // otherwise the letter is re-wrapped if its instance changed.
                if (Model.OpenLetter is null) Back(); else PrepareLetter();
            }
            RevealSelection();
        }

        // The name is captured before the rebuild because the old index refers to the old list.
        // For example, if "Rope" sat at index 2 and an earlier name left the backpack, it is found
        // again at index 1.
        string? chosenItem = ChosenItem;
        _attachables = AttachableNames(flow);
        // The attachable list is rebuilt every frame. The chosen name is looked up again, and a
        // name no longer present falls back to no item.
        _itemIndex = chosenItem is null ? -1 : System.Array.IndexOf(_attachables, chosenItem);
        // Re-wraps 24 px narrower than the message area, only when the text or width changes, and
        // resets scrolling to the top.
        if (_statusMessage != flow.MailboxMessage || _statusWidth != Layout.Message.Width)
        {
            _statusMessage = flow.MailboxMessage;
            _statusWidth = Layout.Message.Width;
            _statusRows = _ui is null ? [] : TextWrap.SourceRows(_statusMessage,
                value => _ui.Font.Measure(value), _statusWidth - 24);
            _statusScroll = 0;
        }
        // One row per wheel notch, clamped to the rows that overflow. For example, 7 rows with 3
        // visible allows offsets 0..4.
        if (Layout.Message.Contains(pointer.X, pointer.Y) && pointer.ScrollDelta != 0 && _ui is not null)
            _statusScroll = Math.Clamp(_statusScroll - pointer.ScrollDelta,
                0, Math.Max(0, _statusRows.Count - StatusVisibleRows));

        // Shared window hit tests.
        Point point = new(pointer.X, pointer.Y);
        // Outside the panel the hover point is set to (-1, -1) so no button is hovered.
        _mouse = pointer.Inside ? point : new(-1, -1);
        if (pointer.Clicked && TitleChrome.HitClose(point)) { Close(flow); return []; }
        // Escape first steps back from reading or composing to the list; it closes the window only
        // from the list.
        if (keys.Pressed(Keys.Escape))
        {
            if (_mode != Mode.List) Back();
            else Close(flow);
            return [];
        }

        // The sidebar buttons work in every mode. Clicking Compose while composing calls
        // BeginCompose, which discards the current draft.
        if (pointer.Clicked)
        {
            if (Layout.Compose.Contains(point)) { BeginCompose("", "", flow); return []; }
            if (Layout.Inbox.Contains(point)) { SwitchFolder(MailboxFolder.Inbox, flow); return []; }
            if (Layout.Sent.Contains(point)) { SwitchFolder(MailboxFolder.Sent, flow); return []; }
            // Empty folders still offer the obvious way out.
            if (_mode == Mode.List && Model.Rows.Count == 0 && Layout.Write.Contains(point))
            { BeginCompose("", "", flow); return []; }
        }

        // Compose mode returns here, before the compose hotkey check, so pressing that binding
        // while typing does not reset the draft.
        if (_mode == Mode.Compose) return UpdateCompose(keys, pointer);
        if (_bindings.Pressed("mailbox.compose", keys)) { BeginCompose("", "", flow); return []; }
        if (_mode == Mode.Read) return UpdateRead(keys, pointer, flow);

        if (keys.Pressed(Keys.Up)) { Model.MoveSelection(-1); RevealSelection(); }
        if (keys.Pressed(Keys.Down)) { Model.MoveSelection(1); RevealSelection(); }
        // Only rows that hold letters are hit-tested. For example, 12 letters with _firstRow 10
        // test two rows. A click both selects and opens the letter.
        if (pointer.Clicked)
            for (int visible = 0; visible < Math.Min(MailboxLayout.VisibleRows, Model.Rows.Count - _firstRow); visible++)
            {
                if (!Layout.Row(visible).Contains(point)) continue;
                Model.Select(_firstRow + visible);
                Open(flow);
                return [];
            }
        // The wheel scrolls the list without moving the selection. RevealSelection pulls the view
        // back when the arrow keys move the selection.
        if (Layout.Main.Contains(point) && pointer.ScrollDelta != 0)
            _firstRow = Math.Clamp(
                _firstRow - pointer.ScrollDelta,
                0,
                Math.Max(0, Model.Rows.Count - MailboxLayout.VisibleRows));
        if (keys.Pressed(Keys.Enter)) Open(flow);
        return [];
    }

    /// <summary>
    /// Clears the flow's status text, which ResetFolder alone does not, so a session reset keeps
    /// the current message.
    /// </summary>
    void SwitchFolder(MailboxFolder folder, WorldFlow flow)
    {
        flow.ClearMailboxMessage();
        ResetFolder(folder);
    }

    void ResetFolder(MailboxFolder folder)
    {
        ResetView();
        Model.SwitchFolder(folder);
        _firstRow = 0;
    }

    void Back()
    {
        Model.Back();
        ResetView();
    }

    /// <summary>
    /// The compose strings are left intact, which lets UpdateCompose read them after calling Back.
    /// </summary>
    void ResetView()
    {
        _mode = Mode.List;
        Layout.Composing = false;
        _bodyMail = null;
        _bodyRows = [];
        _bodyScroll = 0;
        _attachmentFirst = 0;
    }

    /// <summary>
    /// Read mode is entered only if Model.Open actually produced a letter.
    /// </summary>
    void Open(WorldFlow flow)
    {
        Model.Open();
        if (Model.OpenLetter is not null)
        {
            flow.ClearMailboxMessage();
            _mode = Mode.Read;
            PrepareLetter();
        }
    }

    /// <summary>
    /// Keeps the cached rows when the same instance is still open. A new instance with the same Id,
    /// such as one from an inbox refresh, keeps its scroll offsets but clamps them to the new row
    /// count.
    /// </summary>
    void PrepareLetter()
    {
        MailMessage? mail = Model.OpenLetter;
        if (ReferenceEquals(mail, _bodyMail)) return;
        // A letter with a different Id starts at the top of its body and its attachments.
        if (mail?.Id != _bodyMail?.Id) { _bodyScroll = 0; _attachmentFirst = 0; }
        _bodyMail = mail;
        _bodyRows = mail is null || _ui is null ? [] : TextWrap.SourceRows(
            mail.Body, value => _ui.Font.Measure(value), Layout.Body.Width);
        _bodyScroll = Math.Clamp(_bodyScroll, 0, Math.Max(0, _bodyRows.Count - BodyVisibleRows));
    }

    /// <summary>
    /// First clamps for a list that may have shrunk, then scrolls just enough to show Model.Index.
    /// For example, with 5 visible rows, Index 7 and _firstRow 0, the view moves to 3.
    /// </summary>
    void RevealSelection()
    {
        _firstRow = Math.Clamp(_firstRow, 0, Math.Max(0, Model.Rows.Count - MailboxLayout.VisibleRows));
        if (Model.Index < _firstRow) _firstRow = Model.Index;
        if (Model.Index >= _firstRow + MailboxLayout.VisibleRows) _firstRow = Model.Index - MailboxLayout.VisibleRows + 1;
    }

    IReadOnlyList<OutgoingMessage> UpdateRead(KeyTracker keys, PointerTracker pointer, WorldFlow flow)
    {
        MailMessage? mail = Model.OpenLetter;
        if (mail is null || keys.Pressed(Keys.Back) ||
            (pointer.Clicked && Layout.Back.Contains(pointer.X, pointer.Y))) { Back(); return []; }

        // PageDown and PageUp move by a full page and cancel out if both are pressed. The wheel
        // then adds three rows per notch.
        int scroll = (keys.Pressed(Keys.PageDown) ? BodyVisibleRows : 0) -
                     (keys.Pressed(Keys.PageUp) ? BodyVisibleRows : 0);
        if (Layout.Body.Contains(pointer.X, pointer.Y)) scroll -= pointer.ScrollDelta * 3;
        _bodyScroll = Math.Clamp(_bodyScroll + scroll, 0,
            Math.Max(0, _bodyRows.Count - BodyVisibleRows));
        // Cells scroll one at a time, clamped so the last cell stays at the right edge.
        if (Layout.Attachments.Contains(pointer.X, pointer.Y))
            _attachmentFirst = Math.Clamp(_attachmentFirst - pointer.ScrollDelta,
                0, Math.Max(0, mail.Items.Count - AttachmentVisibleCount));

        // The claim is sent only when Model.CanClaim. The letter is not changed here, so any
        // change shows when the flow supplies a new inbox.
        if (keys.Pressed(Keys.Enter) || _bindings.Pressed("mailbox.confirm", keys) ||
            (pointer.Clicked && Layout.Claim.Contains(pointer.X, pointer.Y)))
            if (Model.CanClaim) return [WorldFlow.BuildClaimMail(mail.Id)];
        // A reply opens the composer addressed to the sender, with the subject passed through
        // PrefixReply.
        if (_bindings.Pressed("mailbox.reply", keys) ||
            (pointer.Clicked && Layout.Reply.Contains(pointer.X, pointer.Y)))
            if (Model.CanReply) BeginCompose(mail.Sender, PrefixReply(mail.Subject), flow);
        return [];
    }

    /// <summary>
    /// Each attachment cell is 100 px wide, the same step DrawAttachments uses to place cells.
    /// </summary>
    int AttachmentVisibleCount => Layout.Attachments.Width / 100;

    IReadOnlyList<OutgoingMessage> UpdateCompose(KeyTracker keys, PointerTracker pointer)
    {
        if (pointer.Clicked)
        {
            if (Layout.Cancel.Contains(pointer.X, pointer.Y))
            {
                Back();
                return [];
            }
            // Clicking the item field focuses it and also advances the choice by one.
            for (int field = 0; field < TotalFields; field++)
                if (Layout.Field(field).Contains(pointer.X, pointer.Y))
                {
                    _focus = field;
                    if (field == FieldItem) CycleItem(1);
                    break;
                }
        }
        // Focus wraps both ways; for example, Up from To (0) gives (0 + 6 - 1) % 6 = 5, the Gold
        // field.
        if (keys.Pressed(Keys.Tab) || keys.Pressed(Keys.Down))
            _focus = (_focus + 1) % TotalFields;
        if (keys.Pressed(Keys.Up)) _focus = (_focus + TotalFields - 1) % TotalFields;
        // Left/Right only cycles once the item field has focus, so typing in the
        // other fields still moves the text cursor normally.
        if (_focus == FieldItem && _attachables.Length > 0)
        {
            // CycleItem treats the choices as a ring of Length + 1 with none at -1. For example,
            // with 3 names, Right from 2 gives (2+1+1+3+1) % 4 - 1 = -1, and Left from -1 gives 2.
            if (keys.Pressed(Keys.Right)) CycleItem(1);
            if (keys.Pressed(Keys.Left)) CycleItem(-1);
        }

        // Enter sends from any field, including Body. The command is built after Back, which does
        // not clear the draft strings.
        if (keys.Pressed(Keys.Enter) || (pointer.Clicked && Layout.Send.Contains(pointer.X, pointer.Y)))
        {
            string givenItem = ChosenItem ?? "";
            // The quantity counts only when an item is chosen and is at least 1, so an empty or
            // "0" field sends 1. With no item it sends 0.
            int givenCount = givenItem.Length == 0 ? 0 : Math.Max(1, ParseInt(_count));
            int attachGold = ParseInt(_gold);
            Back();
            return [WorldFlow.BuildSendMail(_to.Trim(), _subject, _body, givenItem, givenCount, attachGold)];
        }
        return [];
    }

    /// <summary>Step through [none, attachable...] so an item can be left off.</summary>
    void CycleItem(int delta)
        => _itemIndex = (_itemIndex + 1 + delta + _attachables.Length + 1) % (_attachables.Length + 1) - 1;

    /// <summary>
    /// Routes each character to the focused field with a length cap. The 9-digit cap on gold stays
    /// below int.MaxValue, so ParseInt cannot overflow on it.
    /// </summary>
    public void OnTextInput(char character)
    {
        if (_mode != Mode.Compose) return;
        switch (_focus)
        {
            case FieldTo: Edit(ref _to, character, 20, false); break;
            case FieldSubject: Edit(ref _subject, character, 40, false); break;
            case FieldBody: Edit(ref _body, character, 240, false); break;
            case FieldItem: break; // choice, driven by Left/Right above
            case FieldCount: Edit(ref _count, character, 4, digitsOnly: true); break;
            case FieldGold: Edit(ref _gold, character, 9, digitsOnly: true); break;
        }
    }

    /// <summary>
    /// Backspace arrives as the character '\b' and removes one character even in digit-only fields.
    /// Other control characters and input past the cap are dropped.
    /// </summary>
    static void Edit(ref string field, char character, int max, bool digitsOnly)
    {
        if (character == '\b') { if (field.Length > 0) field = field[..^1]; return; }
        if (char.IsControl(character) || field.Length >= max) return;
        if (digitsOnly && !char.IsDigit(character)) return;
        field += character;
    }

    /// <summary>
    /// Every new draft starts empty, with quantity "1", gold "0", no item and focus on the To
    /// field.
    /// </summary>
    void BeginCompose(string to, string subject, WorldFlow flow)
    {
        flow.ClearMailboxMessage();
        _mode = Mode.Compose;
        Layout.Composing = true;
        _to = to; _subject = subject; _body = "";
        _count = "1"; _gold = "0"; _itemIndex = -1; _focus = FieldTo;
    }

    /// <summary>
    /// Clearing _lastInbox makes the next Update with an inbox refresh the model, even if the flow
    /// hands back the same list instance.
    /// </summary>
    void Close(WorldFlow flow)
    {
        flow.DismissInbox();
        ResetFolder(MailboxFolder.Inbox);
        _lastInbox = null;
        _firstRow = 0;
    }

    public void Draw(SpriteBatch batch, WorldFlow flow)
        => Draw(new SpriteBatchUiCanvas(_ui, batch), flow);

    /// <summary>
    /// Draws nothing without an inbox, matching Update. Panel and sidebar go first, then the mode
    /// view, then the status text and footer on top.
    /// </summary>
    public void Draw(IUiCanvas canvas, WorldFlow flow)
    {
        if (flow.Inbox is null) return;
        canvas.DrawNineSlice("ui.panel", Bounds, Color.White);
        TitleChrome.Draw(canvas, _ui.Font, "MAILBOX", _mouse);
        canvas.DrawNineSlice("ui.inset", Layout.Sidebar, Color.White);
        Button(canvas, Layout.Compose, "+ COMPOSE", active: true);
        Button(canvas, Layout.Inbox, Model.InboxCount > 0 ? $"Inbox ({Model.InboxCount})" : "Inbox",
            active: Model.Folder == MailboxFolder.Inbox);
        Button(canvas, Layout.Sent, "Sent", active: Model.Folder == MailboxFolder.Sent);
        switch (_mode)
        {
            case Mode.Read: DrawRead(canvas); break;
            case Mode.Compose: DrawCompose(canvas); break;
            default: DrawList(canvas); break;
        }
        DrawStatus(canvas, flow.MailboxMessage);
        UiChrome.Hints(canvas, _ui.Font, Layout.Footer, FooterHints);
    }

    string FooterHints => _mode switch
    {
        Mode.Read => _bindings.Label("mailbox.compose") + " Compose" +
            (Model.CanClaim ? "  ·  ENTER Claim" : "") +
            (Model.CanReply ? "  ·  " + _bindings.Label("mailbox.reply") + " Reply" : "") +
            "  ·  ESC Back",
        Mode.Compose => "TAB / UP/DOWN Fields  ·  ENTER Send  ·  ESC Cancel",
        _ => _bindings.Label("mailbox.compose") + " Compose  ·  UP/DOWN Select  ·  ENTER Open  ·  ESC Close",
    };

    /// <summary>
    /// Uses the rows cached by Update; the message argument only decides whether anything is drawn.
    /// </summary>
    void DrawStatus(IUiCanvas canvas, string message)
    {
        if (message.Length == 0) return;
        IReadOnlyList<WrappedTextRow> rows = _statusRows;
        // Re-clamps the offset because the number of visible rows may have changed since Update.
        int scroll = Math.Min(_statusScroll, Math.Max(0, rows.Count - StatusVisibleRows));
        for (int index = 0; index < Math.Min(StatusVisibleRows, rows.Count - scroll); index++)
            canvas.TextClipped(rows[scroll + index].Text, Layout.Message.X,
                Layout.Message.Y + index * _ui.Font.LineHeight,
                UiTheme.GoldTint, Layout.Message, 1);
        if (scroll > 0)
            Label(canvas, "↑", new Rectangle(Layout.Message.Right - 16, Layout.Message.Y, 16, 16), UiChrome.Muted);
        if (scroll + StatusVisibleRows < rows.Count)
            Label(canvas, "↓", new Rectangle(Layout.Message.Right - 16, Layout.Message.Bottom - 16, 16, 16), UiChrome.Muted);
    }

    void DrawList(IUiCanvas canvas)
    {
        if (Model.Rows.Count == 0)
        {
            canvas.DrawNineSlice("ui.inset", Layout.Envelope, Color.White);
            canvas.DrawSprite("ui.icon.envelope", Layout.Envelope.Center, Color.White);
            Center(canvas, Model.EmptyTitle, Layout.Main.Center.Y - 12);
            Center(canvas, Model.EmptyDescription, Layout.Main.Center.Y + 18, UiChrome.Muted);
            Button(canvas, Layout.Write, "Write a letter", primary: true);
            return;
        }
        Label(canvas, Model.Folder.ToString().ToUpperInvariant(),
            new Rectangle(Layout.Main.X, Layout.Main.Y, Layout.Main.Width, 24), UiTheme.GoldTint);
        for (int visible = 0; visible < Math.Min(MailboxLayout.VisibleRows, Model.Rows.Count - _firstRow); visible++)
        {
            MailMessage mail = Model.Rows[_firstRow + visible];
            Rectangle row = Layout.Row(visible);
            UiChrome.DataWell(canvas, row, _firstRow + visible == Model.Index);
            canvas.DrawIcon("ui.icon.envelope", new Rectangle(row.X + 6, row.Y + 10, 24, 24), Color.White);
            // Inbox letters that are unread or still carry attachments get the bright colours.
            // Sent rows always use the muted ones.
            bool unread = Model.Folder == MailboxFolder.Inbox && (Model.IsUnread(mail) || mail.HasAttachment);
            string who = Model.Folder == MailboxFolder.Sent ? "To: " + mail.Recipient : mail.Sender;
            Label(canvas, who, new Rectangle(row.X + 36, row.Y + 4, row.Width - 186, 18),
                unread ? Color.White : UiChrome.Muted);
            Label(canvas, Date(mail.SentAt), new Rectangle(row.Right - 146, row.Y + 4, 140, 18), UiChrome.Muted);
            Label(canvas, mail.Subject.Length == 0 ? "(no subject)" : mail.Subject,
                new Rectangle(row.X + 36, row.Y + 23, row.Width - 180, 18), unread ? UiTheme.GoldTint : Color.LightGray);
            // Sent rows add a delivery state, for example "[SYS] * Delivered" for a system letter
            // with an attachment.
            string trail = (mail.IsSystem ? "[SYS] " : "") +
                (mail.HasAttachment ? "* " : "") +
                (Model.Folder == MailboxFolder.Sent ? mail.Delivered ? "Delivered" : "In transit" : "");
            Label(canvas, trail, new Rectangle(row.Right - 140, row.Y + 23, 132, 18), UiTheme.GoldTint);
        }
    }

    void DrawRead(IUiCanvas canvas)
    {
        MailMessage? mail = Model.OpenLetter;
        if (mail is null) return;
        // The parchment spans from below the Back button to just under the body area.
        int blockBottom = Layout.Body.Bottom + 2;
        canvas.DrawNineSlice("ui.quest.parchment", new Rectangle(Layout.Main.X - 8, Layout.Main.Y + 28,
            Layout.Main.Width + 16, blockBottom - Layout.Main.Y - 28), Color.White);
        Button(canvas, Layout.Back, "< Back");
        Label(canvas, mail.Subject.Length == 0 ? "(no subject)" : mail.Subject,
            new Rectangle(Layout.Main.X, Layout.Main.Y + 36, Layout.Main.Width, 24), UiTheme.ParchmentHeadingInk);
        Label(canvas, $"From: {mail.Sender}  To: {mail.Recipient}",
            new Rectangle(Layout.Main.X, Layout.Main.Y + 64, Layout.Main.Width, 20), UiTheme.ParchmentInk);
        Label(canvas, Date(mail.SentAt) + (Model.Folder == MailboxFolder.Sent
            ? mail.Delivered ? " · Delivered" : " · In transit" : ""),
            new Rectangle(Layout.Main.X, Layout.Main.Y + 84, Layout.Main.Width, 20), UiTheme.ParchmentHeadingInk);
        for (int index = 0; index < Math.Min(BodyVisibleRows, _bodyRows.Count - _bodyScroll); index++)
            canvas.TextClipped(_bodyRows[_bodyScroll + index].Text, Layout.Body.X,
                Layout.Body.Y + index * _ui.Font.LineHeight, UiTheme.ParchmentInk, Layout.Body, 1);
        if (_bodyRows.Count > BodyVisibleRows)
            Label(canvas, "PgUp/PgDn · wheel", new Rectangle(Layout.Body.Right - 160, Layout.Body.Bottom, 160, 18), UiChrome.Muted);
        DrawAttachments(canvas, mail);
        if (Model.CanClaim) Button(canvas, Layout.Claim, "Claim", primary: true);
        if (Model.CanReply) Button(canvas, Layout.Reply, "Reply");
    }

    void DrawAttachments(IUiCanvas canvas, MailMessage mail)
    {
        if (!mail.HasAttachment) return;
        Rectangle zone = Layout.Attachments;
        UiChrome.Section(canvas, _ui.Font, new Rectangle(zone.X, zone.Y, zone.Width, 24), "Enclosed");
        if (mail.Gold > 0)
            Label(canvas, $"{mail.Gold} gold", new Rectangle(zone.X, zone.Y + 28, 180, 18), UiTheme.GoldTint);
        if (mail.Cash > 0)
            Label(canvas, $"{mail.Cash} Cash", new Rectangle(zone.X + 190, zone.Y + 28, 180, 18), UiTheme.GoldTint);
        // At most as many cells as fit, starting from _attachmentFirst.
        int visibleItems = Math.Min(AttachmentVisibleCount, mail.Items.Count - _attachmentFirst);
        for (int visible = 0; visible < visibleItems; visible++)
        {
            MailItem item = mail.Items[_attachmentFirst + visible];
            Rectangle cell = new(zone.X + visible * 100, zone.Y + 48, 96, 52);
            Rectangle icon = new(cell.X + 32, cell.Y + 2, 32, 32);
            // If no icon is drawn, the item's first letter, or "?" for an empty name, stands in
            // for it.
            if (!canvas.DrawItemIcon(ItemSprites.Key(item.Catalog),
                    ItemSprites.FrameTier(item.Catalog), icon))
                Label(canvas, item.Name.Length > 0 ? item.Name[..1] : "?", icon, UiTheme.GoldTint);
            Label(canvas, $"{item.Count}x {item.Name}",
                new Rectangle(cell.X + 4, cell.Bottom - 18, cell.Width - 8, 18), UiChrome.Bone);
        }
    }

    void DrawCompose(IUiCanvas canvas)
    {
        Label(canvas, "COMPOSE A LETTER", new Rectangle(Layout.Main.X, Layout.Main.Y, Layout.Main.Width, 24), UiTheme.GoldTint);
        string[] labels = ["To", "Subject", "Body", "Item", "Qty", "Gold"];
        // The item field shows its choice between arrows; no caret is drawn because it is not
        // typed into.
        string itemText = ChosenItem is { } item ? "< " + item + " >" : "< none >";
        string[] values = [_to, _subject, _body, itemText, _count, _gold];
        for (int field = 0; field < TotalFields; field++)
        {
            Rectangle row = Layout.Field(field);
            Label(canvas, labels[field], new Rectangle(Layout.Main.X, row.Y + 5, 58, 20), UiChrome.Muted);
            TextField.Draw(canvas, _ui.Font, row, values[field], _focus == field, multiline: field == FieldBody,
                caret: field != FieldItem);
        }
        Label(canvas, $"Fee: {MailFee} gold · arrives in 1-10 min",
            new Rectangle(Layout.Main.X, Layout.Field(TotalFields - 1).Bottom + 8, Layout.Main.Width, 20), UiTheme.GoldTint);
        Button(canvas, Layout.Send, "Send", primary: true);
        Button(canvas, Layout.Cancel, "Cancel");
    }

    void Label(IUiCanvas canvas, string text, Rectangle bounds, Color? color = null)
    {
        string fitted = Fit(text, bounds.Width);
        canvas.TextClipped(fitted, bounds.X, bounds.Y, color ?? Color.White, bounds, 1);
    }

    void Center(IUiCanvas canvas, string text, int y, Color? color = null)
    {
        string fitted = Fit(text, Layout.Main.Width);
        int width = _ui.Font.Measure(fitted);
        Label(canvas, fitted, new Rectangle(Layout.Main.Center.X - width / 2, y, width, 20), color);
    }

    /// <summary>
    /// Active and primary buttons both get the gold accent, but only active ones are drawn as
    /// selected.
    /// </summary>
    void Button(IUiCanvas canvas, Rectangle rect, string text, bool active = false, bool primary = false)
        => UiChrome.Button(canvas, _ui.Font, rect, Fit(text, rect.Width - 12), _mouse, enabled: true,
            accent: active || primary ? UiTheme.GoldTint : null, selected: active);

    /// <summary>
    /// Drops one character at a time until the text plus "…" fits, so it can return a lone "…".
    /// Each step measures the string again.
    /// </summary>
    string Fit(string text, int width)
    {
        if (_ui.Font.Measure(text) <= width) return text;
        int end = text.Length;
        while (end > 0 && _ui.Font.Measure(text[..end] + "…") > width) end--;
        return text[..end] + "…";
    }

    /// <summary>Server sends ISO-8601; empty when the stamp does not parse.</summary>
    static string Date(string stamp)
    {
        // A stamp with no offset is read as UTC. The result is printed in the parsed offset, not
        // converted to local time.
        if (!DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset when)) return "";
        return when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matching is case-insensitive, so "RE: hi" is left as it is instead of becoming "Re: RE: hi".
    /// </summary>
    static string PrefixReply(string subject)
        => subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? subject : "Re: " + subject;

    /// <summary>
    /// NumberStyles.None accepts digits only, so signs, spaces, empty text and overflow all give 0.
    /// </summary>
    static int ParseInt(string s) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : 0;

    enum Mode { List, Read, Compose }
}
