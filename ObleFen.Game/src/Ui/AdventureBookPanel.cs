/*
 * Drives the Adventure Book modal, which lists party and box hirelings and moves a hireling
 * between them. Each frame, Update first syncs the view model with WorldFlow through
 * RefreshRoster. It then applies Escape or close, wheel scroll, keys and clicks, and turns a
 * transfer request into at most one outgoing message. Draw reads the same Model, Layout and
 * FirstBoxRow, so scroll and hit rectangles match what is painted. When AdventureBookVisit changes
 * or the box goes null, ResetBrowseState drops the model, scroll, click and hover state, and input
 * and drawing stop until a box exists again.
 */
using System.Collections.Frozen;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using ObleFen.Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static ObleFen.Game.Ui.UiTheme;

namespace ObleFen.Game.Ui;

/// Adventure Book panel root owning retained row scroll, double-click state, and model-owned commands.
public sealed class AdventureBookPanel(UiContext ui, TimeProvider? timeProvider = null) : IKeyboardTarget
{
    /// <summary>
    /// Two clicks on the same row of the same list within this span count as a double click, which
    /// requests a transfer.
    /// </summary>
    static readonly TimeSpan DoubleClickInterval = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Both lists show at most this many rows; only the box list scrolls.
    /// </summary>
    const int VisibleRowCount = 8;
    readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    Hireling? _lastClickRow;
    bool _lastClickBox;
    /// <summary>
    /// Timestamp from _time, compared with GetElapsedTime for double-click timing.
    /// </summary>
    long _lastClickAt;
    UiContext kj = ui;
    IReadOnlyList<Hireling>? _party, _box;
    int _visit;
    /// <summary>
    /// (-1, -1) marks the pointer as outside the panel, so no hover highlight or button hover is
    /// drawn.
    /// </summary>
    Point _mouse = new(-1), _titleMouse = new(-1);

    /// Adventure Book keys; Escape consumes even when the slide-in animation blocks list sync.
    public IReadOnlySet<Keys> BoundKeys { get; } = FrozenSet.ToFrozenSet<Keys>([Keys.Escape, Keys.Enter, Keys.Tab, Keys.Up, Keys.Down, Keys.Left, Keys.Right]);
    public int FirstBoxRow { get; private set; }
    /// Deterministic pixel layout shared with list hit testing and canvas drawing.
    public AdventureBookLayout Layout { get; } = new();
    public WindowTitleBar TitleChrome => Layout.Chrome;
    public AdventureBookView Model { get; private set; } = new();
    /// <summary>
    /// For example, 11 box rows give 3, so rows 3..10 can be the last page; 8 or fewer rows give 0.
    /// </summary>
    int MaxFirstBoxRow => Math.Max(0, Model.Box.Count - VisibleRowCount);
    public void ClearHover() => _titleMouse = new Point(-1);

    /// Apply pointer/key commands, retargeting only canonical Hireling instances that survived the roster.
    public IReadOnlyList<OutgoingMessage> Update(KeyTracker keys, PointerTracker pointer, WorldFlow flow)
    {
        // With no box open, no input is handled and no message is sent.
        if (!RefreshRoster(flow)) return [];
        var mouse = new Point(pointer.X, pointer.Y);
        _mouse = pointer.Inside ? mouse : new Point(-1);
        _titleMouse = _mouse;
        // Closing returns before selection handling, so a click on the close button can never also
        // select a row.
        if (keys.Pressed(Keys.Escape) || pointer.Clicked && TitleChrome.HitClose(mouse))
        { flow.DismissBox(); ResetBrowseState(); return []; }
        bool wasBox = Model.BoxFocused;
        Hireling? selected = Model.Selected?.Hireling;
        ScrollBox(pointer, mouse);
        // The non-short-circuit | makes pointer handling run even when Enter already requested a
        // transfer, so a click in the same frame still selects and records its timing.
        bool transfer = HandleKeys(keys) | HandlePointer(pointer, mouse);
        // A change of focused list or selected hireling drops the previous transfer feedback
        // message.
        if (wasBox != Model.BoxFocused || selected != Model.Selected?.Hireling) flow.ClearAdventureBookMessage();
        // Clearing the last row after a transfer means a third quick click must start a new double
        // click.
        if (transfer) _lastClickRow = null;
        // Model.Transfer can return null, and then nothing is sent.
        return transfer && Model.Transfer() is { } message ? [message] : [];
    }

    /// Reset only when the typed open-generation changes; drive model retention on visible-list changes.
    bool RefreshRoster(WorldFlow flow)
    {
        // A new open-generation clears _party, so the roster check below reapplies the model from
        // scratch.
        if (_visit != flow.AdventureBookVisit) { _visit = flow.AdventureBookVisit; ResetBrowseState(); }
        var box = flow.Box;
        if (box is null)
        {
            // A completed close/reopen lifecycle cannot resurrect a dismissed roster or retarget by id.
            ResetBrowseState(); return false;
        }
        // Party is compared element by element against a copied snapshot, while the box is
        // compared by reference; either change reapplies the model.
        if (_party is null || !_party.SequenceEqual(flow.Party) || !ReferenceEquals(_box, box))
        {
            // The pending click is dropped so a double click cannot span two different rosters.
            _lastClickRow = null; Model.Apply(flow.Party, box); _party = [.. flow.Party]; _box = box; RevealSelection();
        }
        return true;
    }
    void ScrollBox(PointerTracker pointer, Point mouse)
    {
        // Clamped first because the box may have shrunk since the last frame.
        FirstBoxRow = Math.Clamp(FirstBoxRow, 0, MaxFirstBoxRow);
        if (pointer.Inside && Layout.List(box: true).Contains(mouse))
            FirstBoxRow = Math.Clamp(FirstBoxRow - pointer.ScrollDelta, 0, MaxFirstBoxRow);
    }
    bool HandleKeys(KeyTracker keys)
    {
        if (keys.Pressed(Keys.Tab)) Model.ToggleFocus();
        if (keys.Pressed(Keys.Up)) Model.Move(-1);
        if (keys.Pressed(Keys.Down)) Model.Move(1);
        // Only keyboard moves scroll the selection into view; clicks act only on rows that are
        // already visible.
        if (keys.Pressed(Keys.Tab) || keys.Pressed(Keys.Up) || keys.Pressed(Keys.Down)) RevealSelection();
        return keys.Pressed(Keys.Enter);
    }
    bool HandlePointer(PointerTracker pointer, Point mouse)
    {
        if (!pointer.Clicked) return false;
        bool transfer = false;
        // Both lists are hit-tested, party first, and each hit selects that row and updates the
        // click record.
        foreach (bool box in (ReadOnlySpan<bool>)[false, true])
            foreach (var (index, view, rect) in VisibleRows(box))
            {
                if (!rect.Contains(mouse)) continue;
                Model.Select(box, index); var row = view.Hireling;
                // A double click needs the same list, the same Hireling reference and an elapsed
                // time of at most 400 ms since the previous click.
                transfer |= _lastClickBox == box && row == _lastClickRow && _time.GetElapsedTime(_lastClickAt) <= DoubleClickInterval;
                _lastClickRow = row; _lastClickBox = box; _lastClickAt = _time.GetTimestamp();
            }
        // A click on the action button also requests a transfer, even when no row was hit.
        return transfer || Layout.Action.Contains(mouse);
    }
    IEnumerable<(int Index, HirelingView View, Rectangle Rect)> VisibleRows(bool box)
    {
        var rows = box ? Model.Box : Model.Party;
        // The count is min(rows.Count - first, 8), so with 11 box rows and FirstBoxRow 3 it yields
        // indices 3..10; a negative count yields nothing.
        for (int first = box ? FirstBoxRow : 0, i = 0; i < Math.Min(rows.Count - first, VisibleRowCount); i++)
            yield return (first + i, rows[first + i], Layout.Row(box, i));
    }

    /// Discard session-only retention/input armament when a close wins the slide race.
    void ResetBrowseState()
    {
        // A fresh Model discards selection and focus, and the cleared _party forces the next
        // RefreshRoster to reapply.
        _party = null; _box = null; Model = new(); FirstBoxRow = 0; _lastClickRow = null;
        _mouse = new Point(-1);
        ClearHover();
    }
    void RevealSelection()
    {
        FirstBoxRow = Math.Clamp(FirstBoxRow, 0, MaxFirstBoxRow);
        // Party focus needs no scrolling, because the party list always starts at row 0.
        if (!Model.BoxFocused) return;
        // For example, BoxIndex 12 with FirstBoxRow 2 falls past row 9, so FirstBoxRow becomes 12
        // - 8 + 1 = 5 and rows 5..12 are shown.
        if (Model.BoxIndex < FirstBoxRow) FirstBoxRow = Model.BoxIndex;
        else if (Model.BoxIndex >= FirstBoxRow + VisibleRowCount) FirstBoxRow = Model.BoxIndex - VisibleRowCount + 1;
    }

    /// Back-compatible SpriteBatch entry point; delegates to the generic canvas path.
    public void Draw(SpriteBatch batch, WorldFlow flow)
        => Draw(new SpriteBatchUiCanvas(kj, batch), flow);

    /// Draw both rosters, the selected identity/actions, and shared errors.
    public void Draw(IUiCanvas canvas, WorldFlow flow)
    {
        // With no box, nothing is drawn; Update likewise ignores input in that state.
        if (flow.Box is null) return; // teardown race: consume input, hide chrome
        Chrome(canvas, "ui.panel", Layout.Bounds);
        TitleChrome.Draw(canvas, kj.Font, "ADVENTURE BOOK", _titleMouse);
        DrawList(canvas, false); DrawList(canvas, true);
        // A 2-pixel vertical divider is drawn 12 pixels left of the card, at full card height.
        Chrome(canvas, "ui.divider.vertical", new(Layout.Card.X - 12, Layout.Card.Y, 2, Layout.Card.Height));
        DrawCard(canvas);
        Prose(canvas, flow.AdventureBookMessage, Layout.Message, GoldTint);
        UiChrome.Hints(canvas, kj.Font, Layout.Footer, $"TAB Party / Box · UP/DOWN Select · ENTER {Model.ActionHint} · ESC Close");
    }
    void DrawList(IUiCanvas canvas, bool box)
    {
        var region = box ? Layout.Box : Layout.Party;
        bool focused = box == Model.BoxFocused;
        UiChrome.Section(canvas, kj.Font, new(region.X, region.Y, region.Width, 24), box ? "Box" : "Party", box ? Model.BoxCounter : Model.PartyCounter);
        var rect = Layout.List(box);
        if (box) Chrome(canvas, "ui.card.locked", rect); // nested modal-owned data well
        var rows = box ? Model.Box : Model.Party;
        // The box decides emptiness through Model.BoxEmpty, while the party just checks its row
        // count.
        if (box ? Model.BoxEmpty : rows.Count == 0)
        {
            if (box)
            {
                var art = new Rectangle(rect.Center.X - 24, rect.Center.Y - 64, 48, 48);
                canvas.DrawPortrait("GrayEventChest-1", art, UiChrome.Muted);
                Text(canvas, "The box is empty", new(rect.X + 16, art.Bottom + 12, rect.Width - 32, 22), Color.White);
                Prose(canvas, "Select a party member and send them here to keep them safe while they rest.", new(rect.X + 24, art.Bottom + 44, rect.Width - 48, 100), UiChrome.Muted);
            }
            else Text(canvas, "No hirelings in your party.", new(rect.X + 8, rect.Y + 8, rect.Width - 16, 24), UiChrome.Muted);
        }
        foreach (var (i, view, row) in VisibleRows(box))
        {
            var hireling = view.Hireling;
            // Only the focused list highlights its selected row.
            UiChrome.DataWell(canvas, row, focused && i == Model.Index);
            Portrait(canvas, view, AdventureBookLayout.RowPortrait(row));
            Text(canvas, hireling.Name, AdventureBookLayout.RowName(row), Color.White);
            Text(canvas, $"{hireling.Class} · Lv {hireling.Level}", AdventureBookLayout.RowClass(row), UiChrome.Muted);
            Right(canvas, view.Health, AdventureBookLayout.RowHealth(row), UiChrome.Muted);
            var bar = new Rectangle(row.Right - 76, row.Y + 32, 72, 8); Chrome(canvas, "ui.bar.frame", bar);
            // The fill needs both HP values positive, which also keeps the ratio from dividing by
            // zero.
            if (hireling is { CurHp: > 0, MaxHp: > 0 }) Chrome(canvas, "ui.bar.fill", HirelingWindowLayout.ProgressFill(bar, (double)hireling.CurHp / hireling.MaxHp), HpTint);
        }
        if (box && rows.Count > VisibleRowCount)
        {
            var rail = new Rectangle(rect.Right - 8, rect.Y + 4, 4, rect.Height - 8);
            Chrome(canvas, "ui.bar.frame", rail);
            // Thumb height scales with the visible share, so a 200-pixel rail with 16 rows gives a
            // 100-pixel thumb.
            int thumb = rail.Height * VisibleRowCount / rows.Count;
            // MaxFirstBoxRow is at least 1 here because there are more than 8 rows; with 16 rows
            // and FirstBoxRow 4 the thumb sits 4 * 100 / 8 = 50 pixels down.
            Chrome(canvas, "ui.bar.fill", new(rail.X, rail.Y + FirstBoxRow * (rail.Height - thumb) / MaxFirstBoxRow, rail.Width, thumb), UiChrome.Muted);
        }
    }
    void DrawCard(IUiCanvas canvas)
    {
        var view = Model.Selected;
        if (view is null) Text(canvas, "Select a hireling.", Layout.Identity, UiChrome.Muted);
        else
        {
            var hireling = view.Hireling;
            Portrait(canvas, view, Layout.Portrait); Chrome(canvas, "ui.slot.highlight", Layout.Portrait, GoldTint);
            Text(canvas, hireling.Name, new(Layout.Identity.X, Layout.Identity.Y, Layout.Identity.Width, 32), Color.White, 2);
            Text(canvas, hireling.Class, new(Layout.Identity.X, Layout.Identity.Y + 34, Layout.Identity.Width, 18), GoldTint);
            var level = new Rectangle(Layout.Identity.X, Layout.Identity.Y + 54, 74, 22); Chrome(canvas, "ui.tab.active", level);
            Text(canvas, $"LV {hireling.Level}", new(level.X + 6, level.Y, level.Width - 12, level.Height), Color.White);
            Text(canvas, Model.Location, new(level.Right + 8, level.Y, Layout.Identity.Right - level.Right - 8, level.Height), UiChrome.Muted);
            Text(canvas, "HEALTH", Layout.Health, UiChrome.Muted); Right(canvas, view.Health, Layout.Health, Color.White);
            Chrome(canvas, "ui.bar.frame", Layout.HealthBar);
            if (hireling is { CurHp: > 0, MaxHp: > 0 }) Chrome(canvas, "ui.bar.fill", HirelingWindowLayout.ProgressFill(Layout.HealthBar, (double)hireling.CurHp / hireling.MaxHp), HpTint);
            // The hp and speed lines are skipped because health has its own bar, and n counts the
            // tiles used so the resource tile takes the next one.
            int n = 0; foreach (var line in view.Stats) if (line.Key is not ("hp" or "speed")) Stat(canvas, n++, line.Label, StatLabel.Dash(line.Effective));
            // A hireling with no MaxSp gets a smaller, muted resource value.
            Stat(canvas, n, HirelingResource.Label(hireling.Class), view.Mana, hireling.MaxSp == 0 ? 1 : 2, hireling.MaxSp == 0);
        }
        // The action button is enabled only while a hireling is selected.
        UiChrome.Button(canvas, kj.Font, Layout.Action, Model.ActionLabel, _mouse, view is not null, GoldTint);
    }
    void Portrait(IUiCanvas canvas, HirelingView view, Rectangle frame)
    {
        Chrome(canvas, "ui.inset", frame);
        // When no class portrait is drawn, the first character of the name, or "?" for an empty
        // name, stands in.
        if (!canvas.DrawPortrait($"{view.Hireling.Class}-F1-S", frame, Color.White)) Text(canvas, view.Hireling.Name.Length == 0 ? "?" : view.Hireling.Name[..1], new(frame.Center.X - 8, frame.Center.Y - 8, 16, 16), UiChrome.Muted);
    }
    void Stat(IUiCanvas canvas, int index, string label, string value, int valueScale = 2, bool muted = false)
    {
        var tile = Layout.StatTile(index); Chrome(canvas, "ui.slot.empty", tile);
        Text(canvas, label, new(tile.X + 8, tile.Y + 4, tile.Width - 16, 18), UiChrome.Muted);
        Text(canvas, value, new(tile.X + 8, tile.Y + 22, tile.Width - 16, 32), muted ? UiChrome.Muted : GoldTint, valueScale);
    }
    static void Chrome(IUiCanvas canvas, string key, Rectangle rect, Color? tint = null) => canvas.DrawNineSlice(key, rect, tint ?? Color.White);
    void Text(IUiCanvas canvas, string text, Rectangle rect, Color color, int scale = 1)
        => canvas.TextClipped(UiTextLayout.Fit(text, rect.Width, kj.Font.Measure, scale), rect.X, rect.Center.Y - kj.Font.LineHeight * scale / 2, color, rect, scale);
    void Prose(IUiCanvas canvas, string text, Rectangle rect, Color color)
    {
        var rows = TextWrap.SourceRows(text, segment => kj.Font.Measure(segment), rect.Width);
        // Only as many wrapped rows as fit the height are drawn, and the last one is flagged to
        // Fit when more rows were cut.
        int visible = Math.Min(rows.Count, rect.Height / kj.Font.LineHeight);
        for (int i = 0; i < visible; i++)
            canvas.TextClipped(UiTextLayout.Fit(rows[i].Text, rect.Width, kj.Font.Measure, 1, i == visible - 1 && visible < rows.Count), rect.X, rect.Y + i * kj.Font.LineHeight, color, rect);
    }
    void Right(IUiCanvas canvas, string text, Rectangle rect, Color color)
        => canvas.TextClipped(text, rect.Right - kj.Font.Measure(text), rect.Center.Y - kj.Font.LineHeight / 2, color, rect);
}
