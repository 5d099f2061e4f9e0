/*
 * Computes every pixel rectangle of the hireling window from a single panel rectangle, and routes
 * each frame's keyboard input between a focused window and chat. The layout class keeps no state
 * beyond the panel. Each property or method rebuilds its rectangle from parents such as Title,
 * Stats, Skills, Equipment and StatRow, so moving or resizing the panel moves everything with it.
 * Card, band and tile helpers take a rectangle from another helper and return sub-areas inside it.
 * Windows opt into keyboard routing through IKeyboardTarget's default members, which the
 * dispatcher reads before and after the window update.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using ObleFen.Assets;
using ObleFen.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Concurrent;
namespace ObleFen.Game.Ui;
/// <summary>The 1040x664 hireling window: header, Stats column, Skills cards,
/// and equipped item tiles.</summary>
public sealed class HirelingWindowLayout(Rectangle panel)
{
    public const int Width = 1040;
    public const int Height = 664;
    /// <summary>
    /// The pager sits right-aligned in the title bar as [Previous][count][Next][Close] with 8-pixel
    /// gaps. Previous.X is Next.X - 124, so Previous ends at Next.X - 100 and the 84-wide
    /// PagerCount fills Next.X - 92 to Next.X - 8.
    /// </summary>
    private const int PagerButtonSize = 24, PagerCountWidth = 84, PagerGap = 8;
    public Rectangle Panel => panel;
    public Rectangle Title => WindowTitleBar.ForWindow(panel).Bounds;
    /// <summary>
    /// Derived from Next, which is derived from Close, so the whole pager follows the close button.
    /// </summary>
    public Rectangle Previous => new(Next.X - PagerButtonSize - PagerCountWidth - PagerGap * 2, Title.Y, PagerButtonSize, Title.Height);
    public Rectangle Next => new(Close.X - PagerGap - PagerButtonSize, Title.Y, PagerButtonSize, Title.Height);
    public WindowTitleBar Chrome => new(Title);
    public Rectangle Close => Chrome.CloseButton;
    public Rectangle Portrait => new(UiChrome.WindowContent(panel).X, panel.Y + 44, 80, 88);
    public Rectangle PortraitPlaceholder => PortraitLayout.Fit(Portrait, new Point(16, PagerButtonSize));
    public Rectangle Identity => new(Portrait.Right + 16, Portrait.Y, 234, 88);
    /// <summary>
    /// Row 7 is the short 42-pixel row. Rows 0 to 6 are 60 tall, so in a 664-high panel row 7 spans
    /// 454 to 496 of the 498-pixel Stats column.
    /// </summary>
    public const int SkillRowHeight = 204, FixedStatRow = 7;
    /// <summary>
    /// Header bars start 370 pixels into the panel and repeat every 216 pixels (200 wide plus a 16
    /// gap), so index 2 starts at X + 802.
    /// </summary>
    public Rectangle HeaderBar(int index) => new(panel.X + 370 + index * 216, panel.Y + 62, 200, 52);
    public Rectangle Stats => new(UiChrome.WindowContent(panel).X, panel.Y + 150, 284, panel.Height - 166);
    public Rectangle Skills => new(Stats.Right + 20, Stats.Y, 392, Stats.Height);
    public Rectangle Equipment => new(Skills.Right + 20, Stats.Y, panel.Right - 14 - (Skills.Right + 20), Stats.Height);
    public Rectangle SkillViewport => new(Skills.X, Skills.Y + 34, Skills.Width - 12, Skills.Height - 34);
    /// <summary>
    /// Integer division counts only whole rows. In a 664-high panel the viewport is 664 - 200 = 464
    /// tall, giving 2 rows.
    /// </summary>
    public int VisibleSkillRows => SkillViewport.Height / SkillRowHeight;
    public Rectangle StatRow(int index) => new(Stats.X, Stats.Y + 34 + index * 60, Stats.Width, index == FixedStatRow ? 42 : 60);
    /// <summary>
    /// The value is right-aligned in its row, and its width is capped at the row width so long text
    /// cannot start left of the row.
    /// </summary>
    public Rectangle StatValue(int index, int measuredWidth) { var row = StatRow(index); var width = Math.Min(row.Width, measuredWidth); return new(row.Right - width, row.Y, width, index == FixedStatRow ? PagerButtonSize : 32); }
    /// <summary>
    /// Cards flow two per row, 194 apart horizontally and 204 vertically. visibleIndex 3 lands at
    /// column 1, row 1, that is (X + 194, Y + 204).
    /// </summary>
    public Rectangle SkillCard(int visibleIndex) => new(SkillViewport.X + visibleIndex % 2 * 194, SkillViewport.Y + visibleIndex / 2 * SkillRowHeight, 186, 196);
    /// <summary>
    /// Tiles flow three per row, 94 apart, with rows 114 apart below a 34-pixel title. Index 4 is
    /// at (X + 94, Y + 148).
    /// </summary>
    public Rectangle EquipTile(int index) => new(Equipment.X + index % 3 * 94, Equipment.Y + 34 + index / 3 * 114, 86, 106);
    public Rectangle StatIvChip(int index) { var row = StatRow(index); return new(row.X + 16, row.Y + 39, 52, 18); }
    public Rectangle FixedStatChip(int index) { var row = StatRow(index); return new(row.X + 100, row.Y, 140, PagerButtonSize); }
    /// <summary>
    /// Divides 98 pixels evenly among the bands, so a count of 3 gives 32 each. A count of 0 or
    /// less is treated as 1 to avoid division by zero, and the lost remainder stays unused at the
    /// bottom.
    /// </summary>
    public Rectangle SkillBand(Rectangle card, int index, int count) { var height = 98 / Math.Max(1, count); return new(card.X + 8, card.Y + 94 + index * height, card.Width - 16, height); }
    public Rectangle LockedSkillPreview(Rectangle card) => new(card.X + 8, card.Y + 112, card.Width - 16, 18);
    /// <summary>
    /// Starts at Equipment.Y + 276, below the second row of tiles (which ends at 254), and stops 8
    /// pixels above AutoEquip. The tooltip and the dismiss confirmation both reuse this area.
    /// </summary>
    private Rectangle EquipmentDetails => new(Equipment.X, Equipment.Y + 276, Equipment.Width, AutoEquip.Top - (Equipment.Y + 276) - 8);
    public Rectangle EquipmentTooltip => EquipmentDetails;
    /// <summary>
    /// Fills the confirmation area above the Confirm and Cancel buttons, inset 8 pixels
    /// horizontally.
    /// </summary>
    public Rectangle DismissMessage => new(Confirmation.X + 8, Confirmation.Y + 4, Confirmation.Width - 16, Confirm.Top - Confirmation.Y - 8);
    public Rectangle AutoEquip => new(Equipment.X, Equipment.Bottom - 80, Equipment.Width, 32);
    public Rectangle Dismiss => new(Equipment.X, Equipment.Bottom - 40, Equipment.Width, 32);
    public Rectangle Confirmation => EquipmentDetails;
    /// <summary>
    /// Confirm and Cancel split the equipment width in two halves with an 8-pixel gap, sitting on
    /// the bottom edge of the confirmation area.
    /// </summary>
    public Rectangle Confirm => new(Equipment.X, Confirmation.Bottom - 30, Equipment.Width / 2 - 4, 30);
    public Rectangle Cancel => new(Confirm.Right + 8, Confirm.Y, Equipment.Width / 2 - 4, 30);
    /// <summary>
    /// The draggable part of the title runs up to 8 pixels before the Previous button, so clicks on
    /// the pager and close buttons do not start a drag.
    /// </summary>
    public Rectangle TitleDrag => new(Title.X, Title.Y, Previous.X - Title.X - 8, Title.Height);
    public Rectangle PagerCount => new(Previous.Right + PagerGap, Title.Y, PagerCountWidth, Title.Height);
    public Rectangle IdentityName => new(Identity.X, Identity.Y, Identity.Width, 36);
    public Rectangle IdentityClass => new(Identity.X, Identity.Y + 42, Identity.Width, 20);
    public Rectangle LevelBadge => new(Identity.X, Identity.Y + 66, 74, 22);
    public Rectangle LevelLabel => new(LevelBadge.X + 6, LevelBadge.Y, 64, LevelBadge.Height);
    public Rectangle HeaderLabel(int index) { var bar = HeaderBar(index); return new(bar.X, bar.Y, 90, 18); }
    /// <summary>
    /// The value is capped at bar width minus 94, which keeps it 4 pixels clear of the 90-wide
    /// label on the bar's left.
    /// </summary>
    public Rectangle HeaderValue(int index, int measuredWidth) { var bar = HeaderBar(index); var width = Math.Min(bar.Width - 94, measuredWidth); return new(bar.Right - width, bar.Y, width, 18); }
    public Rectangle HeaderProgress(int index) { var bar = HeaderBar(index); return new(bar.X, bar.Y + 40, bar.Width, 12); }
    public Rectangle HeaderProgressText(int index) { var bar = HeaderBar(index); return new(bar.X, bar.Y + 20, bar.Width, 18); }
    /// <summary>
    /// The number of 8-pixel pips that fit in the progress bar. A 200-wide bar gives (200 - 1) / 8
    /// = 24, and the last pip (23) spans X + 188 to X + 192.
    /// </summary>
    public int HeaderHatchCount(int index) => (HeaderProgress(index).Width - 1) / 8;
    public Rectangle HeaderHatchPip(int index, int pip) { var bar = HeaderProgress(index); return new(bar.X + 4 + pip * 8, bar.Y + 2, 4, 8); }
    public Rectangle StatsTitle => new(Stats.X, Stats.Y, 90, PagerButtonSize);
    public Rectangle EvPool => new(Stats.X + 96, Stats.Y, Stats.Width - 96, PagerButtonSize);
    public Rectangle SkillsTitle => new(Skills.X, Skills.Y, 90, PagerButtonSize);
    public Rectangle SkillCount => new(Skills.X + 114, Skills.Y, Skills.Width - 114, PagerButtonSize);
    public Rectangle EquipmentTitle => new(Equipment.X, Equipment.Y, Equipment.Width, PagerButtonSize);
    /// <summary>
    /// The fixed row uses a 90-wide name. Other rows start the name 16 pixels in and end it 8
    /// pixels before the value, clamped at 0 when the value leaves no room.
    /// </summary>
    public Rectangle StatName(int index, Rectangle value) { var row = StatRow(index); return index == FixedStatRow ? new(row.X, row.Y, 90, PagerButtonSize) : new(row.X + 16, row.Y, Math.Max(0, value.X - row.X - PagerButtonSize), 18); }
    public Rectangle StatRole(int index, Rectangle value) { var name = StatName(index, value); return new(name.X, name.Y + 19, name.Width, 18); }
    public Rectangle StatMarker(int index) { var row = StatRow(index); return new(row.X, row.Y + 7, 8, 8); }
    public Rectangle StatEvProgress(int index) { var row = StatRow(index); return new(row.X + 72, row.Y + 44, 112, 6); }
    public Rectangle StatEvLabel(int index) { var row = StatRow(index); return new(row.Right - 94, row.Y + 39, 94, 18); }
    public Rectangle SkillIcon(Rectangle card) => new(card.X + 8, card.Y + 8, 28, 28);
    public Rectangle SkillName(Rectangle card) => new(card.X + 42, card.Y + 6, card.Width - 50, 32);
    public Rectangle SkillUnlock(Rectangle card) => new(card.X + 8, card.Y + 46, card.Width - 16, 54);
    public Rectangle SkillCost(Rectangle card) => new(card.X + 8, card.Y + 74, card.Width - 16, 18);
    public Rectangle SkillSubtitle(Rectangle card) => new(card.X + 8, card.Y + 38, card.Width - 16, 18);
    public Rectangle SkillLevel(Rectangle card) => new(card.Right - 54, card.Y + 56, 46, 18);
    public Rectangle SkillProgress(Rectangle card) => new(card.X + 8, card.Y + 62, card.Width - 76, 5);
    public Rectangle SkillBandLabel(Rectangle band) => new(band.X + 4, band.Y + 3, 38, 18);
    public Rectangle SkillBandDescription(Rectangle band) => new(band.X + 44, band.Y + 2, band.Width - 48, band.Height - 4);
    public Rectangle SkillScrollTrack => new(Skills.Right - 8, SkillViewport.Y, 6, SkillViewport.Height);
    /// <summary>
    /// Returns the whole track when every row fits. Otherwise the thumb height is proportional to
    /// the visible share, and its offset maps the clamped first row onto the free track. For a 464
    /// track, 5 rows and 2 visible: height = 464 * 2 / 5 = 185, and firstRow 3 gives y = 3 * 279 /
    /// 3 = 279, so the thumb's bottom meets the track's bottom.
    /// </summary>
    public Rectangle SkillScrollThumb(int rows, int firstRow)
    {
        var track = SkillScrollTrack;
        if (rows <= VisibleSkillRows) return track;
        var height = track.Height * VisibleSkillRows / rows;
        var y = Math.Clamp(firstRow, 0, rows - VisibleSkillRows) * (track.Height - height) / (rows - VisibleSkillRows);
        return new(track.X, track.Y + y, track.Width, height);
    }
    public Rectangle EquipWell(int index) { var tile = EquipTile(index); return new(tile.X + 12, tile.Y, 62, 62); }
    public Rectangle EquipEmptyMark(int index) { var well = EquipWell(index); return new(well.Center.X - 5, well.Center.Y - 8, 20, 20); }
    public Rectangle EquipLabel(int index) { var tile = EquipTile(index); return new(tile.X, tile.Y + 66, tile.Width, 18); }
    public Rectangle EquipName(int index) { var tile = EquipTile(index); return new(tile.X, tile.Y + 84, tile.Width, 20); }
    public Rectangle TooltipText => new(EquipmentTooltip.X + 8, EquipmentTooltip.Y + 6, EquipmentTooltip.Width - 16, EquipmentTooltip.Height - 12);
    public static Rectangle ButtonText(Rectangle button) => new(button.X + 8, button.Y, button.Width - 16, button.Height);
    public static Rectangle ChipText(Rectangle chip) => new(chip.X + 4, chip.Y, chip.Width - 8, chip.Height);
    /// <summary>
    /// The fill sits 1 pixel inside the bar, and its fraction is clamped to 0 to 1. A 112-wide bar
    /// at 0.5 fills (110 * 0.5) = 55 pixels, and the height never drops below 1.
    /// </summary>
    public static Rectangle ProgressFill(Rectangle bar, double fraction) => new(bar.X + 1, bar.Y + 1, (int)((bar.Width - 2) * Math.Clamp(fraction, 0, 1)), Math.Max(1, bar.Height - 2));
}
/// <summary>
/// Every member has a default, so a target only overrides what differs: by default it binds only
/// the close keys and neither holds text focus nor captures input.
/// </summary>
public interface IKeyboardTarget
{
    /// <summary>
    /// A single shared frozen set holding Escape, which is also what BoundKeys returns unless a
    /// target overrides it.
    /// </summary>
    public static IReadOnlySet<Keys> CloseKeys { get; } = new[] { Keys.Escape }.ToFrozenSet();
    public IReadOnlySet<Keys> BoundKeys => CloseKeys;
    /// <summary>Keys bound by the target at this moment. Defaults to <see cref="BoundKeys"/>; a target
    /// whose bindings depend on the frame overrides it.</summary>
    public IReadOnlySet<Keys> KeysForFrame(KeyTracker keys) => BoundKeys;
    public bool TextFocused => false;
    public bool CapturingInput => false;
}
/// <summary>Routes one frame of keyboard edges through the focused window, then chat.
/// Escape closes a focused window unless it is capturing input.</summary>
public static class InputDispatcher
{
    /// <summary>
    /// Returns the key edges left over after the window and chat have had their turn. It returns
    /// default when chat is typing, when a text field has focus, or when chat reports handling the
    /// frame.
    /// </summary>
    public static KeyTracker Dispatch(KeyTracker keys, IKeyboardTarget? focused, bool chatTyping, Action<KeyTracker> updateWindow, Func<KeyTracker, bool> updateChat)
    {
        // While chat is typing it receives every key and the window receives none.
        if (chatTyping) { updateChat(keys); return default; }
        // Bound keys are read before the window update, so keys bound at the start of the frame
        // are withheld from chat even if the update changes the bindings.
        var bound = focused?.KeysForFrame(keys);
        var textFocused = focused?.TextFocused ?? false;
        // Only a target that is also an IWindow can be closed here. On close the window still gets
        // an update call, but with no keys, so Escape does not also act inside it.
        if (focused is IWindow window && !focused.CapturingInput && keys.Pressed(Keys.Escape)) { window.Close(); updateWindow(default); }
        else updateWindow(keys);
        // Text focus is sampled before and after the update, so a field that gains or loses focus
        // during this frame still blocks chat and the leftover keys.
        textFocused |= focused?.TextFocused ?? false;
        var chat = updateChat(textFocused ? default : keys.Except(bound));
        // Enter, PageUp and PageDown are removed from the leftovers even when chat did not handle
        // the frame.
        return textFocused || chat ? default : keys.Except(bound, ChatKeys);
    }
    private static readonly IReadOnlySet<Keys> ChatKeys = new[] { Keys.Enter, Keys.PageUp, Keys.PageDown }.ToFrozenSet();
}
/// <summary>A physical key that performs a named window command. Closing windows remain hard-coded.</summary>
public sealed record InputAction(string Id, string Name, string Context, Keys DefaultKey, bool FixedPrimary = false);
