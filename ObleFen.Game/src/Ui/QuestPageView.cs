/*
 * Shows server-supplied quest offer and turn-in pages and a small quest-complete notice.
 * QuestPageView keeps body scroll, list scroll, refusal text and pointer position, and caches one
 * QuestPageLayout keyed by bounds, page reference, count, both scroll offsets and refusal. Update
 * refreshes that layout, applies paging and wheel input, lays out again, then hit-tests and
 * returns a tuple naming the row, reward, primary or close action. The Draw methods only paint
 * from a layout the caller passes in, so RefreshLayout or Update should run first in a frame.
 * QuestPageWindow wraps one view with visibility, fixed size and title geometry, and
 * QuestTurnInNoticeWindow draws the notice text held by the turn-in feature.
 */
namespace ObleFen.Game.Ui;

using System.Collections.Frozen;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

/// <summary>Presents the server-rendered quest offer and completion pages; all semantics remain in the packet model.</summary>
public sealed class QuestPageView
{
    private readonly UiContext ui;
    private readonly bool alwaysShowList;
    /// <summary>
    /// Pixel offsets for the document body and the quest list; RefreshLayout writes back the values
    /// the built layout clamped them to.
    /// </summary>
    private int _scroll, _listScroll;
    /// <summary>
    /// The refusal text last laid out; when a different one arrives, the body scroll starts again
    /// from the top.
    /// </summary>
    private string _refusal;
    /// <summary>
    /// (-1, -1) is the value meaning "no pointer", set whenever the pointer is outside the bounds
    /// or the window.
    /// </summary>
    private Point _mouse;
    private QuestPageLayout _layout;
    /// <summary>
    /// The page is compared by reference, so a new model instance with the same content still
    /// forces a rebuild.
    /// </summary>
    private (Rectangle Bounds, QuestPageModel Page, int Count, int Scroll, int ListScroll, string Refusal)? _layoutKey;

    public QuestPageView(UiContext ui, bool alwaysShowList = false)
    {
        this.ui = ui;
        this.alwaysShowList = alwaysShowList;
        _refusal = "";
        _mouse = new Point(-1, -1);
    }

    public string? HoveredItem { get; private set; }

    /// <summary>Clears retained pointer state when the page is suspended or reshaped.</summary>
    public void ClearHover()
    {
        _mouse = new Point(-1, -1);
        HoveredItem = null;
    }

    public void Reset()
    {
        _listScroll = 0;
        ResetBody();
    }

    /// <summary>Clears reading progress without resetting the independent list navigation.</summary>
    public void ResetBody()
    {
        _scroll = 0;
        _refusal = "";
        ClearHover();
    }

    public QuestPageLayout Layout(Rectangle bounds, QuestPageModel? page, int count, string refusal = "")
    {
        // Side-effect free: a changed refusal is laid out at scroll 0 without touching the stored
        // offset, and a cached layout is returned only if all six key parts match; otherwise a
        // fresh layout is built and not stored.
        int scroll = refusal == _refusal ? _scroll : 0;
        if (_layout is not null &&
            _layoutKey is (var b, var p, var c, var cachedScroll, var cachedListScroll, var cachedRefusal) &&
            b == bounds && ReferenceEquals(p, page) && c == count && cachedScroll == scroll &&
            cachedListScroll == _listScroll && cachedRefusal == refusal)
            return _layout;
        return QuestPageLayout.Build(bounds, page, count, ui.Font, scroll, _listScroll, refusal, alwaysShowList);
    }

    public QuestPageLayout RefreshLayout(Rectangle bounds, QuestPageModel? page, int count, string refusal = "")
    {
        // The refusal is stored and the scroll zeroed before Layout so the rebuilt key and the
        // stored state agree.
        if (refusal != _refusal) { _refusal = refusal; _scroll = 0; }
        _layout = Layout(bounds, page, count, refusal);
        // Build may clamp the offsets, for example after content shrinks, so the clamped values
        // are kept and the next call's key matches.
        _scroll = _layout.Scroll;
        _listScroll = _layout.ListScroll;
        // A null page is stored as is; ReferenceEquals on two nulls is true, so empty pages still
        // hit the cache.
        _layoutKey = (bounds, page!, count, _scroll, _listScroll, refusal);
        return _layout;
    }

    public (int? Row, int? RewardIndex, bool Primary, bool Close) Update(
        PointerTracker pointer, KeyTracker keys, Rectangle bounds,
        QuestPageModel? page, int count, string refusal = "")
    {
        // This first refresh gives geometry for the current offsets, so pointer and wheel tests
        // use what was last on screen.
        var layout = RefreshLayout(bounds, page, count, refusal);
        _mouse = bounds.Contains(pointer.X, pointer.Y) && pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
        // Keyboard navigation in this scroll region advances by a visible page.
        int scroll = (keys.Pressed(Keys.PageDown) ? layout.Body.Height - QuestPageLayout.PageScrollOverlap : 0)
                   - (keys.Pressed(Keys.PageUp) ? layout.Body.Height - QuestPageLayout.PageScrollOverlap : 0);
        // The wheel over the list moves it 32 px per unit, with positive deltas scrolling up; e.g.
        // 400 px of rows in a 300 px list limits the offset to 0..100.
        if (layout.List.Contains(_mouse) && pointer.ScrollDelta != 0)
        {
            _listScroll = Math.Clamp(layout.ListScroll - pointer.ScrollDelta * 32, 0,
                Math.Max(0, count * QuestPageLayout.ListRowHeight - layout.List.Height));
        }
        else if (layout.Body.Contains(_mouse))
            scroll -= pointer.ScrollDelta * QuestPageLayout.BodyScrollStep;
        // The body offset stays within the overflow: with 900 px of content in a 400 px body it
        // ranges over 0..500.
        _scroll = Math.Clamp(layout.Scroll + scroll, 0, Math.Max(0, layout.ContentHeight - layout.Body.Height));
        // The layout is rebuilt with the new offsets so hover and clicks below test against the
        // scrolled positions.
        layout = RefreshLayout(bounds, page, count, refusal);

        // Only rewards visible in the body count, so a row scrolled out of view cannot be hovered.
        QuestPageEntry? rewardHover = layout.Entries.FirstOrDefault(
            e => e.Reward is not null && layout.IsVisible(e.Rect) && e.Rect.Contains(_mouse));
        // Only item rewards report a hovered name, stripped to its bare form; other kinds clear
        // it.
        HoveredItem = rewardHover?.Reward!.Reward.Kind == "item" ? Bag.BareName(rewardHover.Reward.Reward.SplitPayload().Name) : null;

        // Enter acts as the primary button and is checked before any click, so it wins even on a
        // frame with a click.
        if (keys.Pressed(Keys.Enter)) return (null, null, true, false);
        if (!pointer.Clicked) return (null, null, false, false);
        // Clicks are tested in order: close button or title close, primary button, list rows, then
        // a hovered reward.
        if (layout.Close.Contains(_mouse) || layout.Chrome.HitClose(_mouse)) return (null, null, false, true);
        if (layout.Primary.Contains(_mouse)) return (null, null, true, false);
        // ListRow yields null for rows not currently shown, and those are skipped.
        for (int i = 0; i < count; i++)
            if (layout.ListRow(i) is { } row && row.Contains(_mouse))
                return (i, null, false, false);
        // A click on a non-choice reward or on empty space returns an all-empty result.
        int? reward = rewardHover?.Reward?.Reward.IsChoice == true ? rewardHover.Reward.Index : null;
        return (null, reward, false, false);
    }

    /// <summary>
    /// Wraps the SpriteBatch in a canvas so both overloads share one drawing path.
    /// </summary>
    public void DrawContent(SpriteBatch batch, WorldFlow flow, QuestPageModel? page, QuestPageLayout layout,
        QuestTurnInDialogue? dialogue = null, bool hoverAllowed = true, string? headerName = null)
        => DrawContent(new SpriteBatchUiCanvas(ui, batch), flow, page, layout, dialogue, hoverAllowed, headerName);

    public void DrawContent(IUiCanvas canvas, WorldFlow flow, QuestPageModel? page, QuestPageLayout layout,
        QuestTurnInDialogue? dialogue = null, bool hoverAllowed = true, string? headerName = null)
    {
        // Layers paint in this order; refusal text, buttons and the tooltip come later from
        // DrawControls.
        DrawHeader(canvas, page, layout, headerName);
        DrawRewards(canvas, flow, layout, dialogue, hoverAllowed);
        DrawBodyText(canvas, layout);
        DrawScrollbar(canvas, layout);
    }

    /// <summary>Paints the authored quest document: a warm NPC-header parchment and a deliberately ruled quest sheet.</summary>
    private void DrawHeader(IUiCanvas canvas, QuestPageModel? page, QuestPageLayout layout, string? headerName)
    {
        // The document deliberately looks unlike the neutral inventory/stat windows. A bordered parchment keeps
        // contract readability but moves the authored offer into a quest-journal presentation.
        canvas.DrawNineSlice("ui.panel", layout.Bounds, Color.White);
        // The title falls back from the given header name to a non-empty NPC name and finally to
        // "Quest".
        layout.Chrome.Draw(canvas, ui.Font, headerName ?? (page?.Details.NpcName is { Length: > 0 } npc ? npc : "Quest"), _mouse);
        canvas.DrawNineSlice("ui.quest.parchment", layout.Document);
        canvas.DrawNineSlice("ui.inset", layout.Portrait);
        // The fallback icon also covers a page whose portrait the canvas reports it could not
        // draw.
        if (page is null || !canvas.DrawPortrait(page.PortraitKey, layout.PortraitFrame))
            // The dedicated paper fallback distinguishes an absent sprite from a selected training skill icon.
            canvas.DrawIcon("ui.icon.quests", layout.PortraitFallback);
        var nameBounds = layout.NpcNameBounds;
        canvas.TextShadowedClipped(UiTextLayout.Fit(page?.Title ?? "Quest", nameBounds.Width, ui.Font.Measure),
            nameBounds.X, nameBounds.Y, UiTheme.ParchmentInk, 1f, nameBounds);
    }

    private void DrawRewards(IUiCanvas canvas, WorldFlow flow, QuestPageLayout layout, QuestTurnInDialogue? dialogue, bool hoverAllowed)
    {
        foreach (var entry in layout.Entries)
            if (entry.Reward is not null && layout.IsVisible(entry.Rect)) DrawReward(canvas, flow, entry, dialogue, hoverAllowed);
    }

    private void DrawScrollbar(IUiCanvas canvas, QuestPageLayout layout)
    {
        // With no overflow there is no scrollbar, which also keeps the divisor in the thumb
        // position above zero.
        if (layout.ContentHeight <= layout.Body.Height) return;
        var track = new Rectangle(layout.Body.Right + 8, layout.Body.Y, 8, layout.Body.Height);
        canvas.DrawNineSlice("ui.scrollbar.track", track);
        // The thumb height is proportional to the visible share: a 400 px track over 1000 px of
        // content gives 160 px, never under 24.
        int thumbH = Math.Max(24, track.Height * track.Height / layout.ContentHeight);
        // Continuing that example, scroll 300 of a 600 maximum places the thumb at track.Y + 240 *
        // 300 / 600 = track.Y + 120.
        int thumbY = track.Y + (track.Height - thumbH) * layout.Scroll / (layout.ContentHeight - layout.Body.Height);
        canvas.DrawNineSlice("ui.scrollbar.thumb", new Rectangle(track.X, thumbY, track.Width, thumbH));
    }

    /// <summary>Adapts a domain quest collection to the reusable page's text-only projections.</summary>
    public void DrawQuestList<TQuest>(IUiCanvas canvas, QuestPageLayout layout, IReadOnlyList<TQuest> quests,
        int selected, Func<TQuest, string> titleOf)
    {
        // Rows ListRow does not place are skipped; the selected row gets the pressed frame plus a
        // highlight.
        for (int i = 0; i < quests.Count; i++)
        {
            if (layout.ListRow(i) is not { } row) continue;
            canvas.DrawNineSlice(i == selected ? "ui.button.pressed" : "ui.button.normal", row);
            if (i == selected)
                canvas.DrawNineSlice("ui.slot.highlight", row);
            // Titles are cut to the row width less 16 px of padding, with an ellipsis.
            canvas.Text(Fit(titleOf(quests[i]), row.Width - 16), row.X + 8, row.Y + 6, Color.White, 1);
        }
    }

    public static void DrawBodyText(IUiCanvas canvas, QuestPageLayout layout)
    {
        foreach (var entry in layout.Entries)
        {
            // Rewards are painted by DrawRewards and refusals by DrawControls, so both are skipped
            // here, as are entries outside the body.
            if (entry.Reward is not null || entry.IsRefusal || !layout.Body.Intersects(entry.Rect)) continue;
            if (entry.IsCountedObjective)
            {
                // Counted objective text is clipped short of the progress gutter so it cannot run
                // under the meter; the width is at least 1.
                var textClip = new Rectangle(entry.Rect.X, entry.Rect.Y, Math.Max(1, entry.Rect.Width - QuestPageLayout.ObjectiveProgressGutter), entry.Rect.Height);
                canvas.TextClipped(entry.Text, textClip.X, textClip.Y, UiTheme.ParchmentInk,
                    Rectangle.Intersect(textClip, layout.Body));
            }
            // Count progress is a bounded horizontal meter.
            if (entry.Objective is { } objective)
            {
                // The 100 x 10 meter starts 160 px left of the entry's right edge, with the "n /
                // m" label 10 px after it.
                var track = new Rectangle(entry.Rect.Right - 160, entry.Rect.Y + 3, 100, 10);
                canvas.DrawNineSlice("ui.bar.frame", track, clip: layout.Body);
                // The double cast keeps the fraction, e.g. progress 3 of 5 gives 0.6 instead of
                // integer 0.
                var fillArea = HirelingWindowLayout.ProgressFill(track, (double)objective.Progress / objective.Count);
                if (fillArea.Width > 0)
                    canvas.DrawNineSlice("ui.bar.fill", fillArea,
                        objective.Progress >= objective.Count ? UiTheme.ObjectiveCompleteTint : UiTheme.GoldTint,
                        clip: layout.Body);
                canvas.TextClipped($"{objective.Progress} / {objective.Count}", track.Right + 10, entry.Rect.Y,
                    UiTheme.ParchmentHeadingInk, bounds: layout.Body);
            }
            else if (!entry.IsCountedObjective)
            {
                // Colour precedence is ready notice, then heading, then ordinary ink.
                canvas.TextClipped(entry.Text, entry.Rect.X, entry.Rect.Y,
                    entry.IsReadyNotice ? UiTheme.ParchmentReadyInk : entry.Heading ? UiTheme.ParchmentHeadingInk : UiTheme.ParchmentInk,
                    layout.Body, entry.Scale);
                // Only unscaled headings get a 2 px divider along their bottom edge.
                if (entry.Heading && entry.Scale == 1)
                    canvas.DrawNineSlice("ui.divider", new Rectangle(entry.Rect.X, entry.Rect.Bottom - 2, entry.Rect.Width, 2), UiTheme.ParchmentHeadingInk, clip: layout.Body);
            }
        }
    }

    public void DrawControls(IUiCanvas canvas, QuestPageLayout layout, string primary, string close, bool enabled,
        WorldFlow? flow = null, bool hoverAllowed = true, bool showPrimary = true)
    {
        // Refusal lines are drawn here in red, clipped to the body like other text.
        foreach (var entry in layout.Entries)
            if (entry.IsRefusal && layout.Body.Intersects(entry.Rect))
                canvas.TextClipped(entry.Text, entry.Rect.X, entry.Rect.Y, new Color(155, 45, 35), layout.Body, entry.Scale);
        // The primary button can be hidden, but the close button is always drawn enabled.
        if (showPrimary) Button(canvas, layout.Primary, primary, enabled, primary: true);
        Button(canvas, layout.Close, close, true);
        layout.Chrome.DrawClose(canvas, _mouse);
        // The tooltip comes last here, after the buttons and close chrome, and only when hover is
        // allowed and a flow is given.
        if (hoverAllowed && flow is not null) DrawTooltip(canvas, flow, layout);
    }

    private void DrawReward(IUiCanvas canvas, WorldFlow flow, QuestPageEntry entry, QuestTurnInDialogue? dialogue, bool hoverAllowed)
    {
        var rect = entry.Rect;
        var reward = entry.Reward!;
        canvas.DrawNineSlice("ui.tooltip", rect);
        // A reward counts as chosen only when the dialogue has picked its index and the reward is
        // a choice.
        bool chosen = dialogue?.IsPicked(reward.Index) == true && reward.Reward.IsChoice;
        // && binds tighter than ||, so the highlight shows when chosen (gold) or when hovered with
        // hover allowed (white).
        if (chosen || hoverAllowed && rect.Contains(_mouse)) canvas.DrawNineSlice("ui.slot.highlight", rect, chosen ? UiTheme.GoldTint : Color.White);
        var icon = new Rectangle(rect.X + 6, rect.Y + 6, 42, 42);
        if (reward.Reward.Kind == "item")
        {
            var (id, amount) = reward.Reward.SplitPayload();
            // Keep the quest UI on the shared, server-agnostic contract used by storage, trade and vendor screens.
            ItemCell.Draw(ui, canvas, icon, Bag.BareName(id), Math.Max(1, amount), reward.Reward.ItemInfo?.Catalog ?? flow.ItemInfoFor(Bag.BareName(id))?.Catalog, Color.White);
        }
        else
        {
            canvas.DrawNineSlice("ui.slot.filled", icon);
            // Kinds without a dedicated icon fall back to the quest icon.
            canvas.DrawIcon(reward.Reward.Kind switch
            {
                "gold" => "ui.icon.currency.gold",
                "craft_xp" => "ui.icon.craft",
                "skill_book" => "ui.icon.skill-book",
                _ => "ui.icon.quests",
            }, new Rectangle(icon.X + 6, icon.Y + 6, 30, 30));
        }
        DrawRewardText(canvas, entry);
        // The "Chosen" label sits 24 px above the reward's bottom, in the reward text column.
        if (chosen) canvas.TextClipped("Chosen", QuestPageLayout.RewardTextBounds(rect).X, rect.Bottom - 16 - 8, UiTheme.GoldTint, rect);
    }

    /// <summary>Draws a prelaid reward row without recomputing its text extent or tooltip geometry.</summary>
    public static void DrawRewardText(IUiCanvas canvas, QuestPageEntry entry)
    {
        var rect = entry.Rect;
        var textBounds = QuestPageLayout.RewardTextBounds(rect);
        // Prelaid rows stack at TextLineHeight spacing, clipped to the reward rectangle.
        for (int i = 0; i < entry.RewardTextRows.Count; i++)
            canvas.TextClipped(entry.RewardTextRows[i], textBounds.X, textBounds.Y + i * QuestPageLayout.TextLineHeight, Color.White, rect);
    }

    private void DrawTooltip(IUiCanvas canvas, WorldFlow flow, QuestPageLayout layout)
    {
        // Only a visible, hovered item reward gets a tooltip; hover permission is checked by the
        // caller, DrawControls.
        var reward = layout.Entries.FirstOrDefault(e => e.Reward?.Reward.Kind == "item" && layout.IsVisible(e.Rect) && e.Rect.Contains(_mouse))?.Reward;
        if (reward is null) return;
        var (id, amt) = reward.Reward.SplitPayload();
        var bare = Bag.BareName(id);
        var info = reward.Reward.ItemInfo ?? flow.ItemInfoFor(bare);
        // Width and height never exceed the body, so the clamp ranges below are never inverted.
        int width = Math.Min(320, layout.Body.Width);
        int height = Math.Min(layout.Body.Height, ItemInspection.PreferredHeight(bare, info));
        // The tooltip opens 16 px right of and below the pointer, then is pushed back inside the
        // body's edges.
        var rect = new Rectangle(Math.Clamp(_mouse.X + 16, layout.Body.X, layout.Body.Right - width),
            Math.Clamp(_mouse.Y + 16, layout.Body.Y, layout.Body.Bottom - height), width, height);
        ItemInspection.Draw(canvas, rect, bare, Math.Max(1, amt), info);
    }

    private void Button(IUiCanvas canvas, Rectangle rect, string label, bool enabled, bool primary = false)
    {
        // A disabled button never shows hover.
        canvas.DrawNineSlice(!enabled ? "ui.button.disabled" : rect.Contains(_mouse) ? "ui.button.hover" : "ui.button.normal", rect);
        canvas.TextCentered(label, rect.Center.X, rect.Center.Y - 7, enabled ? (primary ? UiTheme.GoldTint : Color.White) : UiChrome.Muted);
    }

    /// <summary>
    /// Drops one character at a time until text plus ellipsis fits; when nothing fits, only the
    /// ellipsis remains.
    /// </summary>
    private string Fit(string text, int width)
    {
        if (ui.Font.Measure(text) <= width) return text;
        int n = text.Length;
        while (n > 0 && ui.Font.Measure(text[..n] + "…") > width) n--;
        return text[..n] + "…";
    }
}

/// <summary>Common chrome and command bindings for standalone quest page windows.</summary>
public abstract class QuestPageWindow : IWindow, IKeyboardTarget
{
    private readonly IWindowVisibility _visibility;

    protected QuestPageWindow(UiContext ui, bool alwaysShowList = false, IWindowVisibility? visibility = null)
    {
        // Without a supplied visibility a fresh ServerWindowState holds open or closed.
        _visibility = visibility ?? new ServerWindowState<object>();
        Ui = ui;
        Page = new QuestPageView(ui, alwaysShowList);
    }

    protected UiContext Ui { get; }
    protected QuestPageView Page { get; }

    public Point Position { get; set; } = QuestPageLayout.DefaultPosition;

    public abstract string Key { get; }

    /// <summary>
    /// Escape, Enter and the paging keys are claimed by every quest page window.
    /// </summary>
    public IReadOnlySet<Keys> BoundKeys { get; } = new[] { Keys.Escape, Keys.Enter, Keys.PageUp, Keys.PageDown }.ToFrozenSet();

    public bool Open => _visibility.Open;

    /// <summary>The fixed document size for offer and turn-in quest pages.</summary>
    public Point Size => QuestPageLayout.WindowSize;

    /// <summary>Viewport bounds used to centre the standalone window.</summary>
    public Rectangle Bounds => new(Position.X, Position.Y, Size.X, Size.Y);

    /// <summary>The title bar actually owned and drawn by <see cref="Page"/>.</summary>
    public WindowTitleBar TitleChrome => new(QuestPageLayout.TitleBarBounds(Bounds));

    public Rectangle TitleBar
    {
        get
        {
            var header = QuestPageLayout.HeaderBounds(Bounds);
            // The close button's width is taken off the header, so the title bar area stops before
            // it.
            return new Rectangle(header.X, header.Y, header.Width - TitleChrome.CloseButton.Width, header.Height);
        }
    }

    /// <summary>The hovered reward item, reported only while the window is open.</summary>
    public string? HoveredItem => Open ? Page.HoveredItem : null;

    public void Show() => _visibility.Show();
    public void ClearHover() => Page.ClearHover();
    /// <summary>
    /// Virtual so subclasses can add work to closing.
    /// </summary>
    public virtual void Close() => _visibility.Close();
}

/// <summary>Minimal client-local completion notice; selection/completion remain server authoritative.</summary>
public sealed class QuestTurnInNoticeWindow : IServerWindow, IWindow, IKeyboardTarget
{
    private UiContext _ui;
    private WorldFlow _flow;
    private readonly QuestTurnInFeature _feature;
    private Point _mouse;

    public QuestTurnInNoticeWindow(UiContext ui, WorldFlow flow)
    {
        _ui = ui;
        _flow = flow;
        // The feature is looked up once; Open and Show read and drive its notice, and Close
        // dismisses through the feature.
        _feature = flow.WindowFeatures.Get<QuestTurnInFeature>();
    }

    public bool Open => _feature.Notice.Open;
    public string Key => "questturninnotice";
    /// <summary>Notice geometry deliberately differs from the larger quest page.</summary>
    public Point Size => new(480, 160);
    public Point Position { get; set; }
    public Rectangle Bounds => new(Position.X, Position.Y, Size.X, Size.Y);
    public WindowTitleBar TitleChrome => WindowTitleBar.ForWindow(Bounds);
    public Rectangle TitleBar => TitleChrome.TitleBounds;
    public Rectangle CloseButton => TitleChrome.CloseButton;
    /// <summary>
    /// The footer Close button is anchored 16 px from the right edge and 16 px above the bottom.
    /// </summary>
    private Rectangle FooterClose => new(Bounds.Right - 108, Bounds.Bottom - 42, 92, 26);
    public void Show() => _feature.Notice.Show();
    public void ClearHover() => _mouse = new Point(-1, -1);
    public void DrawTitleBar(IUiCanvas canvas)
    {
        if (Open) TitleChrome.Draw(canvas, _ui.Font, "QUEST COMPLETE", _mouse);
    }

    public void Close() => _feature.DismissNotice();

    public void Update(PointerTracker pointer)
    {
        // The pointer is tracked even while closed, but clicks act only when open.
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
        if (!Open || !pointer.Clicked) return;
        if (TitleChrome.HitClose(_mouse) || FooterClose.Contains(_mouse))
            Close();
    }

    OutgoingMessage? IServerWindow.Update(PointerTracker pointer, KeyTracker keys, bool focused)
    {
        // Only the focused window takes input, and it never sends a message.
        if (focused) Update(pointer);
        return null;
    }

    /// <summary>
    /// The focus flag is ignored and the flow given at construction is used.
    /// </summary>
    void IServerWindow.Draw(SpriteBatch batch, bool focused) => Draw(batch, _flow);
    public void Draw(SpriteBatch batch, WorldFlow flow) => Draw(new SpriteBatchUiCanvas(_ui, batch), flow);

    public void Draw(IUiCanvas canvas, WorldFlow flow)
    {
        if (!Open) return;
        canvas.DrawNineSlice("ui.panel", Bounds);
        DrawTitleBar(canvas);
        // A 48 px envelope icon sits 12 px below the title bar, with text filling the space to its
        // right and above the footer.
        int y = TitleBar.Bottom + 12;
        var icon = new Rectangle(Bounds.X + 16, y, 48, 48);
        canvas.DrawIcon("ui.icon.envelope", icon);
        var text = new Rectangle(icon.Right + 12, y + 8, Bounds.Right - 16 - icon.Right - 12, FooterClose.Top - y - 8);
        y = text.Y;
        // A null snapshot draws no text; wrapping stops before a line would pass the text area's
        // bottom.
        foreach (var line in _ui.Font.Wrap(_feature.Notice.Snapshot ?? "", text.Width))
        {
            if (y + _ui.Font.LineHeight > text.Bottom) break;
            canvas.TextClipped(line, text.X, y, Color.LightGray, text);
            y += _ui.Font.LineHeight;
        }
        canvas.DrawNineSlice("ui.button.normal", FooterClose);
        canvas.TextCentered("Close", FooterClose.Center.X, FooterClose.Y + 7, Color.White);
    }
}
