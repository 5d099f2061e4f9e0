/*
 * Draws a player's character summary in one of two tabs and handles clicks against the same
 * rectangles it draws, so layout and hit testing stay in step. Update runs each frame with the
 * pointer. It always records the hover point, and only when the window is open and clicked does it
 * test close, then the tabs, then the pager, acting on the first hit. The kills tab is taller, so
 * the pager and the bounds move when the tab changes. Kill counts are read live from the shared
 * UiContext stats, which can change between frames.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Net;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Ui;

public enum CharacterTab { Profile, Kills }

/// <summary>
/// The character summary window. The profile tab shows appearance, currencies
/// and profession; the kill tab lists kills per mob and pages five rows at a time.
/// </summary>
public sealed class CharacterWindow : IWindow, IKeyboardTarget
{
    private const int PanelWidth = 396;
    private const int PanelHeight = 208;
    /// <summary>
    /// Used as the window height while the kills tab is selected. The profile tab uses PanelHeight.
    /// </summary>
    private const int KillsHeight = 410;
    private const int KillsPerPage = 5;
    private const int ContentLeft = 58;
    private const int KillRowsTop = 84;
    /// <summary>
    /// Rows advance 48 pixels but are 46 tall, leaving a 2-pixel gap between their hover
    /// backgrounds.
    /// </summary>
    private const int KillRowAdvance = 48;
    private const int KillRowHeight = 46;
    private const int PagerBottomInset = 46;
    private const int PagerButtonWidth = 64;
    private const int PagerButtonHeight = 30;

    private readonly UiContext _ui;
    /// <summary>
    /// Read through the context on every access, so paging and drawing always see the latest stats.
    /// </summary>
    private PlayerStatsPayload Stats => _ui.PlayerStats;
    /// <summary>
    /// One-based. This can go past the page count after the kill list shrinks, so it is only read
    /// through KillPage, which clamps it.
    /// </summary>
    private int _killPage = 1;
    /// <summary>
    /// The no-hover value, set while the pointer is outside or after ClearHover.
    /// </summary>
    private Point _mouse = new(-1, -1);

    public Point Position { get; set; } = new(476, 250);
    public CharacterWindow(UiContext ui) { _ui = ui; }
    public bool Open { get; private set; }
    public string Key => "character";
    public CharacterTab SelectedTab { get; private set; }
    public int KillPage
    {
        // For example, with 3 pages and a stored value of 5, this reads as 3.
        get => Math.Clamp(_killPage, 1, KillPageCount);
        private set => _killPage = value;
    }
    /// <summary>
    /// Ceiling division. 12 mobs gives (12+4)/5 = 3 pages. No mobs gives 0, raised to 1, so the
    /// pager shows "1 / 1".
    /// </summary>
    public int KillPageCount => Math.Max(1, (Stats.ByMob.Count + KillsPerPage - 1) / KillsPerPage);
    public Rectangle ProfileTabBounds => new(Position.X + 10, TitleBar.Bottom + 12, 32, 36);
    public Rectangle KillsTabBounds => new(Position.X + 10, TitleBar.Bottom + 52, 32, 36);
    /// <summary>
    /// Both pager buttons hang from the window's bottom edge, so they follow the height change
    /// between tabs.
    /// </summary>
    public Rectangle PreviousKillsPageBounds => new(Position.X + ContentLeft, Bounds.Bottom - PagerBottomInset, PagerButtonWidth, PagerButtonHeight);
    public Rectangle NextKillsPageBounds => new(Bounds.Right - 14 - PagerButtonWidth, Bounds.Bottom - PagerBottomInset, PagerButtonWidth, PagerButtonHeight);
    public Point Size => new(PanelWidth, SelectedTab == CharacterTab.Kills ? KillsHeight : PanelHeight);
    public Rectangle Bounds => new(Position.X, Position.Y, PanelWidth, Size.Y);
    public WindowTitleBar TitleChrome => WindowTitleBar.ForWindow(Bounds);
    public Rectangle TitleBar => TitleChrome.TitleBounds;
    public Rectangle CloseButton => TitleChrome.CloseButton;

    public void Update(PointerTracker pointer)
    {
        // Writes the clamped value back, so a stale page number doesn't persist.
        KillPage = Math.Clamp(KillPage, 1, KillPageCount);
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
        // Hover tracking above runs even when closed or unclicked, so highlights are current on
        // the next draw.
        if (!Open || !pointer.Clicked) return;
        if (TitleChrome.HitClose(_mouse)) { Close(); return; }
        if (ProfileTabBounds.Contains(_mouse)) { SelectTab(CharacterTab.Profile); return; }
        if (KillsTabBounds.Contains(_mouse)) { SelectTab(CharacterTab.Kills); return; }
        if (SelectedTab == CharacterTab.Kills)
        {
            // The end buttons are drawn disabled but still get clicks, and these bounds keep the
            // page inside 1..KillPageCount.
            if (PreviousKillsPageBounds.Contains(_mouse)) KillPage = Math.Max(1, KillPage - 1);
            else if (NextKillsPageBounds.Contains(_mouse)) KillPage = Math.Min(KillPageCount, KillPage + 1);
        }
    }

    private void SelectTab(CharacterTab tab)
    {
        SelectedTab = tab;
        // Switching tabs changes the height between 208 and 410. The position is passed through
        // WindowLayout.Clamp with the new size and the logical screen size, and the result is
        // adopted.
        var p = WindowLayout.Clamp(new WindowPos(Position.X, Position.Y),
                                   Size.X, Size.Y, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight);
        Position = new Point(p.X, p.Y);
    }
    public void Toggle() => Open = !Open;
    public void ClearHover() => _mouse = new Point(-1, -1);
    public void DrawTitleBar(IUiCanvas canvas)
    {
        if (Open) TitleChrome.Draw(canvas, _ui.Font, "CHARACTER", _mouse);
    }
    public void Close() => Open = false;

    public void Draw(SpriteBatch batch, CharacterBoot boot, int gold, int cash, string profession)
        => Draw(new SpriteBatchUiCanvas(_ui, batch), boot, gold, cash, profession);

    public void Draw(IUiCanvas canvas, CharacterBoot boot, int gold, int cash, string profession)
    {
        if (!Open) return;
        var panel = Bounds;
        canvas.DrawNineSlice("ui.panel", panel, Color.White);
        var title = TitleChrome.Bounds;
        DrawTitleBar(canvas);
        DrawTab(canvas, ProfileTabBounds, "ui.icon.character", SelectedTab == CharacterTab.Profile);
        DrawTab(canvas, KillsTabBounds, "Skull", SelectedTab == CharacterTab.Kills);

        // The kills tab returns early, so the profile content below is drawn only on the profile
        // tab.
        if (SelectedTab == CharacterTab.Kills) { DrawKills(canvas, boot.Name); return; }

        DrawAppearance(canvas, boot, new Rectangle(panel.X + 52, title.Bottom + 10, 92, 128));
        int x = panel.X + 158;
        int y = title.Bottom + 18;
        canvas.Text(boot.Name, x, y, Color.White, 2); y += 40;
        DrawCurrency(canvas, "ui.icon.currency.gold", "Gold", gold, x, y, UiTheme.GoldTint); y += 30;
        DrawCurrency(canvas, "ui.icon.currency.cash", "Cash", cash, x, y, ItemPresentation.TierColor("rare")); y += 34;
        canvas.Text("Profession", x, y, UiChrome.Muted, 1);
        // Right-aligned: it starts its own measured width left of the inner right edge, 14 pixels
        // in.
        canvas.Text(profession, panel.Right - 14 - _ui.Font.Measure(profession), y, Color.White, 1);
    }

    private static readonly Color Amount = new(224, 200, 120);

    private void DrawKills(IUiCanvas canvas, string name)
    {
        int left = Bounds.X + ContentLeft;
        int top = TitleChrome.Bounds.Bottom;
        int rowWidth = Bounds.Right - 14 - left;
        canvas.TextClipped(name, left, top + 16, Color.White,
                           new Rectangle(left, top + 12, rowWidth, 36), 2);
        canvas.Text("Total kills: " + Stats.MobKills.ToString(CultureInfo.InvariantCulture),
            left, top + 54, UiChrome.Muted, 1);
        // Zero-based index of the page's first row. Page 2 gives 5, so it shows rows 5 to 9, or
        // fewer on the last page.
        int first = (KillPage - 1) * KillsPerPage;
        for (int k = first; k < Math.Min(first + KillsPerPage, Stats.ByMob.Count); k++)
        {
            MobKillCount row = Stats.ByMob[k];
            // The row's top is at top + 84 + 48 × its position on the page.
            var bounds = new Rectangle(left, top + KillRowsTop + (k - first) * KillRowAdvance, rowWidth, KillRowHeight);
            if (bounds.Contains(_mouse)) canvas.DrawNineSlice("ui.button.hover", bounds, Color.White);
            string value = row.Kills.ToString(CultureInfo.InvariantCulture);
            int valueX = bounds.Right - 8 - _ui.Font.Measure(value);
            var art = new Rectangle(left + 6, bounds.Y + 3, 38, 40);
            // When DrawPortrait reports false, a muted placeholder fitted to 20×32 is drawn in the
            // art slot.
            if (!canvas.DrawPortrait(row.Mob + "-F1-S", art, Color.White))
                canvas.FillPlaceholder(PortraitLayout.Fit(art, new Point(20, 32)), UiChrome.Muted);
            // Reaches toward the right-aligned count, less the pager-button width. It is floored
            // at 0, so a long count leaves an empty clip instead of a negative width.
            var nameBox = new Rectangle(left + 52, bounds.Y + 14,
                Math.Max(0, valueX - left - PagerButtonWidth), 20);
            canvas.TextClipped(row.Mob, nameBox.X, nameBox.Y, Color.White, nameBox, 1);
            canvas.Text(value, valueX, bounds.Y + 14, UiTheme.GoldTint, 1);
        }
        if (Stats.ByMob.Count == 0)
            canvas.Text("No kills yet", left, top + 98, UiChrome.Muted, 1);
        DrawPageButton(canvas, PreviousKillsPageBounds, "<", KillPage > 1);
        DrawPageButton(canvas, NextKillsPageBounds, ">", KillPage < KillPageCount);
        // Centered midway between the two pager buttons.
        string label = $"{KillPage} / {KillPageCount}";
        canvas.TextCentered(label, (PreviousKillsPageBounds.Right + NextKillsPageBounds.Left) / 2,
                            PreviousKillsPageBounds.Y + 7, Color.White, 1);
    }

    private void DrawPageButton(IUiCanvas canvas, Rectangle bounds, string label, bool enabled)
    {
        // Disabled takes precedence over hover.
        string key = !enabled ? "ui.button.disabled"
                   : bounds.Contains(_mouse) ? "ui.button.hover" : "ui.button.normal";
        canvas.DrawNineSlice(key, bounds, Color.White);
        canvas.TextCentered(label, bounds.Center.X, bounds.Y + 7,
                            enabled ? Color.White : UiChrome.Muted, 1);
    }

    private void DrawTab(IUiCanvas canvas, Rectangle bounds, string icon, bool active)
    {
        canvas.DrawNineSlice(active ? "ui.tab.active" : "ui.tab.inactive", bounds, Color.White);
        var slot = bounds;
        // Shrinks 6 pixels per side horizontally and 7 vertically, so a 32×36 tab holds a 20×22
        // icon.
        slot.Inflate(-6, -7);
        canvas.DrawIcon(icon, slot, active || bounds.Contains(_mouse) ? Color.White : UiChrome.Muted);
    }

    private void DrawAppearance(IUiCanvas canvas, CharacterBoot boot, Rectangle slot)
    {
        canvas.DrawNineSlice("ui.inset", slot, Color.White);
        // Short-circuits: with an empty body, no avatar draw is attempted and the placeholder is
        // used.
        bool ready = boot.Body.Length > 0 &&
            canvas.DrawAvatarPortrait(boot.Body + "-F1-S", boot.Head + "-F1-S", slot, Color.White);
        if (!ready) canvas.FillPlaceholder(PortraitLayout.Fit(slot, new Point(20, 32)), Color.CornflowerBlue);
    }

    private void DrawCurrency(IUiCanvas canvas, string iconKey, string label, int amount, int x, int y, Color tint)
    {
        var icon = new Rectangle(x, y, 18, 18);
        if (!canvas.DrawIcon(iconKey, icon, Color.White))
            canvas.Text(label[..1], icon.X, icon.Y + 2, Amount, 1);
        canvas.Text(label, icon.Right + 8, y + 3, UiChrome.Muted, 1);
        string value = amount.ToString(CultureInfo.InvariantCulture);
        // Aligned to the same right edge as the profession value.
        int valueX = Bounds.Right - 14 - _ui.Font.Measure(value);
        canvas.Text(value, valueX, y + 3, tint, 1);
    }
}
