using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

/// <summary>
/// The gear's own surface: a small two-row menu, Settings then Logout.
/// Reached by the gear on the command bar and by the in-world gear button
/// in battle. Fixed bounds, like the shop window -- not registered with the
/// draggable <see cref="WindowManager"/>.
///
/// Layout: a 160-wide popup whose bottom-right corner sits just above the
/// opener's top-right corner, with 30px rows on a 4px pad.
/// </summary>
public sealed class SystemMenuPanel
{
    UiContext ui;

    // Two 30px rows, growing up from the opener's corner: two rows of height
    // and a 4px pad around them, 4px off the opener.
    const int MenuWidth = 160, EntryHeight = 30;
    const int Padding = 4;
    const int LauncherGap = 4;
    /// <summary>
    /// 30 * 2 + 4 * 2 = 68. With a 40x40 gear at (900, 700), the menu is (780, 628, 160, 68), and
    /// its bottom is at 696, 4px above the gear.
    /// </summary>
    const int MenuHeight = EntryHeight * 2 + Padding * 2;
    const int EntryTextInset = 8;
    const int TooltipPadding = 8, TooltipHeight = 24, TooltipGap = 4, TooltipTextTopInset = 5;

    Point _mouse;
    bool _inBattle;

    public SystemMenuPanel(UiContext ui)
    {
        this.ui = ui;
        _mouse = new Point(-1, -1);
        // Bounds is valid from construction, anchored to the command bar's gear.
        Bounds = BoundsAt(CommandBarPanel.SettingsBounds);
    }

    public bool Open { get; private set; }
    public Rectangle Bounds { get; private set; }

    /// <summary>The Settings row.</summary>
    public Rectangle SettingsBounds => EntryBounds(0);

    public Rectangle LogoutBounds => EntryBounds(1);

    /// <summary>
    /// Bottom sits at anchor.Top - 4, right edge flush with anchor.Right.
    /// Rows run top to bottom: Settings, then Logout.
    /// </summary>
    static Rectangle BoundsAt(Rectangle anchor) =>
        new(anchor.Right - MenuWidth, anchor.Top - MenuHeight - LauncherGap, MenuWidth, MenuHeight);

    /// <summary>
    /// Row 0 starts at Bounds.Y + 4 and row 1 at Bounds.Y + 34. Each row is 152 wide, so the two
    /// rows and the pads fill the 68px exactly.
    /// </summary>
    Rectangle EntryBounds(int row) =>
        new(Bounds.X + Padding, Bounds.Y + Padding + row * EntryHeight,
            MenuWidth - Padding * 2, EntryHeight);

    /// <summary>
    /// Escape and any press outside the menu close it without an action;
    /// a click on Settings, or on Logout when not in battle, returns the
    /// action and closes the menu.
    /// </summary>
    public SystemMenuAction? Update(KeyTracker keys, PointerTracker pointer, bool inBattle)
    {
        if (!Open)
            return null;

        // Kept for Draw, which greys out Logout and shows the tooltip from it. It is refreshed
        // only while the menu is open.
        _inBattle = inBattle;
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);

        // This is tested before the rows, so a closing click never yields an action.
        if (keys.Pressed(Keys.Escape) ||
            (pointer.Clicked && !Bounds.Contains(pointer.X, pointer.Y)))
        {
            Open = false;
            return null;
        }

        if (!pointer.Clicked)
            return null;

        // A click on Logout in battle, or on the pad between rows, returns null and leaves the
        // menu open.
        SystemMenuAction? action = SettingsBounds.Contains(_mouse) ? SystemMenuAction.Settings
            : LogoutBounds.Contains(_mouse) && !inBattle ? SystemMenuAction.Logout
            : null;
        if (action != null)
            Open = false;
        return action;
    }

    public void Toggle(Rectangle anchor)
    {
        Open = !Open;
        // A closed menu reopening would otherwise show the last hover on its first frame.
        _mouse = new Point(-1, -1);
        Bounds = BoundsAt(anchor);
    }

    public void Draw(IUiCanvas canvas)
    {
        if (!Open)
        {
            return;
        }

        canvas.DrawNineSlice("ui.context_menu", Bounds, Color.White);
        DrawEntry(canvas, SettingsBounds, "Settings", true);
        DrawEntry(canvas, LogoutBounds, "Logout", !_inBattle);

        // In battle, hovering the disabled Logout row explains why.
        if (_inBattle && LogoutBounds.Contains(_mouse))
        {
            var text = "Finish or flee the battle first";
            // The tooltip is the text width plus 8px on each side. It is right-aligned with the
            // menu and sits 4px above it.
            var width = ui.Font.Measure(text, 1) + TooltipPadding * 2;
            var rect = new Rectangle(Bounds.Right - width, Bounds.Top - TooltipHeight - TooltipGap,
                width, TooltipHeight);
            canvas.DrawNineSlice("ui.tooltip", rect, Color.White);
            canvas.Text(
                text,
                rect.X + TooltipPadding,
                rect.Y + TooltipTextTopInset,
                Color.White);
        }
    }

    void DrawEntry(IUiCanvas canvas, Rectangle bounds, string label, bool enabled)
    {
        // Disabled art wins over hover, so the greyed Logout row never lights up.
        canvas.DrawNineSlice(
            !enabled ? "ui.button.disabled" : bounds.Contains(_mouse) ? "ui.button.hover" : "ui.button.normal",
            bounds, Color.White);
        // Labels sit 8px in from the row's top-left corner.
        canvas.Text(label, bounds.X + EntryTextInset, bounds.Y + EntryTextInset,
            enabled ? Color.White : Color.White * 0.4f);
    }
}
