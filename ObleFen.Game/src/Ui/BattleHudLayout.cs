/*
 * Computes every screen rectangle of the battle HUD from the arena grid size and the logical
 * window size. Fixed panels are built once in the constructor. Dependent rectangles, such as
 * tooltips, effect pips, turn cells, queue rows and submenu rows, are derived on each access from
 * those bounds and the pixel constants. CellAt maps a pointer position back to a 1-based grid
 * cell, using the arena placed at the origin with 32-pixel tiles.
 */
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// Complete battle HUD frame: arena, top-right party column, bottom-left turn
/// comparison and command stack.
/// </summary>
public sealed class BattleHudLayout
{
    private const int Gap = 8;
    private const int BottomMargin = 16;
    private const int TurnCellWidth = 72;
    private const int TurnCellHeight = 66;
    private const int TurnCellGap = 4;
    private const int TurnStripWidth = 300;
    private const int TurnQueueWidth = 280;
    private const int TurnQueueHeaderHeight = 24;
    private const int TurnQueueRowHeight = 28;
    internal const int TurnQueuePadding = 8;
    private const int PartyWidth = 220;
    private const int PartyTitleHeight = 26;
    private const int PartyRowHeight = 74;
    private const int PartyRowGap = 3;
    private const int EffectPipSize = 14;
    private const int EffectPipGap = 2;
    private const int EffectTooltipWidth = 360;
    private const int TargetWidth = 236;
    private const int TargetHeaderHeight = 62;
    private const int TargetDockHeight = 108;
    private const int CommandWidth = 132;
    private const int CommandRowHeight = 30;
    private const int CommandRowGap = 4;
    private const int TurnCaptionHeight = 18;
    private const int SubmenuWidth = 216;
    private const int SubmenuRowHeight = 36;
    private const int SubmenuPadding = 4;
    private const int SubmenuRowGap = 4;
    private const int SubmenuRowPitch = SubmenuRowHeight + SubmenuRowGap;
    private const int TileSize = 32;

    private readonly int _cols;
    private readonly int _rows;

    /// <summary>
    /// The construction order matters: the target dock is placed under the party panel's bottom,
    /// and the turn caption sits directly above the command stack, so each rectangle is built from
    /// the one it depends on.
    /// </summary>
    public BattleHudLayout(int cols, int rows, int width = FenvofenGame.LogicalWidth, int height = FenvofenGame.LogicalHeight)
    {
        _cols = cols;
        _rows = rows;
        WindowBounds = new Rectangle(0, 0, width, height);
        ChatBounds = new Rectangle((width - ChatPanel.PanelWidth) / 2, height - ChatPanel.BottomMargin - ChatPanel.PanelHeight, ChatPanel.PanelWidth, ChatPanel.PanelHeight);
        TurnStripBounds = new Rectangle((width - TurnStripWidth) / 2, 8, TurnStripWidth, TurnCellHeight);
        // The party panel always reserves five rows: 26 + 5 × (74 + 3) = 411 pixels tall. With a
        // top of 8, the target dock then starts at 8 + 411 + 8 = 427.
        PartyBounds = new Rectangle(width - PartyWidth, 8, PartyWidth, PartyTitleHeight + 5 * (PartyRowHeight + PartyRowGap));
        TargetBounds = new Rectangle(width - TargetWidth, PartyBounds.Bottom + Gap, TargetWidth, TargetDockHeight);
        // The command stack height comes from the root command count. For four commands it is 4 ×
        // 30 + 3 × 4 = 132, anchored 16 pixels above the window bottom.
        int commandHeight = BattleCommandMenu.RootCommandCount * CommandRowHeight
            + (BattleCommandMenu.RootCommandCount - 1) * CommandRowGap;
        CommandBounds = new Rectangle(BottomMargin, height - BottomMargin - commandHeight,
            CommandWidth, commandHeight);
        TurnCaptionBounds = new Rectangle(CommandBounds.X, CommandBounds.Y - TurnCaptionHeight,
            CommandBounds.Width, TurnCaptionHeight);
        CommandArea = Rectangle.Union(CommandBounds, TurnCaptionBounds);
    }

    public Matrix ArenaTransform { get; } = Matrix.Identity;
    public Rectangle WindowBounds { get; }
    public Rectangle ArenaBounds => new(0, 0, _cols * TileSize, _rows * TileSize);
    public Rectangle ChatBounds { get; }
    public Rectangle TurnStripBounds { get; }
    public Rectangle PartyBounds { get; }
    public Rectangle TargetBounds { get; }
    public Rectangle CommandBounds { get; }
    public Rectangle TurnCaptionBounds { get; }
    public Rectangle CommandArea { get; }
    public Rectangle PartyTitleBounds => new(PartyBounds.X + 6, PartyBounds.Y + 3, PartyBounds.Width - 12, 20);
    public Rectangle TargetHeaderBounds => new(TargetBounds.X, TargetBounds.Y, TargetBounds.Width, TargetHeaderHeight);
    /// <summary>
    /// The effect tooltip column sits 8 pixels left of the party panel, is 360 wide, and runs from
    /// the panel top down to 8 pixels above the chat box.
    /// </summary>
    public Rectangle PartyTooltipBounds => new(
        PartyBounds.Left - EffectTooltipWidth - Gap,
        PartyBounds.Top,
        EffectTooltipWidth,
        ChatBounds.Top - Gap - PartyBounds.Top);
    /// <summary>
    /// The aura tooltip uses the same column but starts 8 pixels below the turn strip and ends
    /// where the party tooltip ends.
    /// </summary>
    public Rectangle AuraTooltipBounds => new(
        PartyTooltipBounds.X,
        TurnStripBounds.Bottom + Gap,
        PartyTooltipBounds.Width,
        PartyTooltipBounds.Bottom - TurnStripBounds.Bottom - Gap);
    public Rectangle TargetEffectsBounds => new(TargetBounds.X,
        TargetHeaderBounds.Bottom, TargetBounds.Width, WindowBounds.Bottom - BottomMargin - TargetHeaderBounds.Bottom);

    public Rectangle PartyContentBounds(int count) => new(PartyBounds.X, PartyBounds.Y,
        PartyBounds.Width, PartyTitleHeight + count * (PartyRowHeight + PartyRowGap));

    /// <summary>
    /// The submenu row count that fits in the vertical space between the turn strip and the
    /// caption, after three 8-pixel gaps, in 40-pixel row pitches. Integer division drops a partial
    /// row.
    /// </summary>
    public int SubmenuCapacity => (TurnCaptionBounds.Y - Gap - (TurnStripBounds.Bottom + Gap) - Gap)
        / SubmenuRowPitch;

    public Rectangle PartyRow(int index) => new(PartyBounds.X + 6,
        PartyBounds.Y + PartyTitleHeight + index * (PartyRowHeight + PartyRowGap),
        PartyBounds.Width - 12, PartyRowHeight);

    /// <summary>
    /// Pip i in a party row sits at row.X + 62 + 16 × i, 56 pixels below the row top. The overflow
    /// box is 26 wide instead of 14, to fit a "+N" count.
    /// </summary>
    public Rectangle PartyEffectBox(int row, int index, bool overflow = false)
    {
        var r = PartyRow(row);
        return new Rectangle(r.X + TargetHeaderHeight + index * (EffectPipSize + EffectPipGap), r.Y + 56,
            overflow ? PartyTitleHeight : EffectPipSize, EffectPipSize);
    }

    public Rectangle TurnCell(int index, int count)
    {
        // The strip is centred on the turn strip's midpoint. For three cells the total is 3 × 72 +
        // 2 × 4 = 224, so cell 0 starts 112 pixels left of centre and each later cell starts 76
        // pixels further right.
        int total = count * TurnCellWidth + (count - 1) * TurnCellGap;
        return new Rectangle(TurnStripBounds.Center.X - total / 2 + index * (TurnCellWidth + TurnCellGap),
            TurnStripBounds.Y, TurnCellWidth, TurnStripBounds.Height);
    }

    public Rectangle TurnQueueBounds(int rows) => new(TurnStripBounds.Right - TurnQueueWidth,
        TurnStripBounds.Bottom, TurnQueueWidth,
        TurnQueueHeaderHeight + rows * TurnQueueRowHeight + TurnQueuePadding);

    public Rectangle TurnQueueRow(int index, int count)
    {
        var queue = TurnQueueBounds(count);
        // The queue hangs below the turn strip, right-aligned to it. Rows are inset 8 on the left,
        // and subtracting 16 from the 280 width leaves 264, so an equal 8 is left on the right.
        return new Rectangle(queue.X + TurnQueuePadding,
            queue.Y + TurnQueueHeaderHeight + index * TurnQueueRowHeight,
            queue.Width - BottomMargin, TurnQueueRowHeight);
    }

    public Rectangle CommandRow(int index) => new(CommandBounds.X,
        CommandBounds.Y + index * (CommandRowHeight + CommandRowGap),
        CommandBounds.Width, CommandRowHeight);

    public Rectangle SubmenuBounds(int rows)
    {
        // The row count is clamped to between 1 and SubmenuCapacity: 0 rows still gives a one-row
        // menu, and long lists are cut to the capacity. The menu grows upward from 8 pixels above
        // the turn caption, with height visible × 40 + 8.
        int visible = Math.Min(Math.Max(1, rows), SubmenuCapacity);
        int height = visible * SubmenuRowPitch + SubmenuPadding * 2;
        return new Rectangle(CommandBounds.X, TurnCaptionBounds.Y - Gap - height, SubmenuWidth, height);
    }

    public Rectangle SubmenuRow(int index, int count)
    {
        var menu = SubmenuBounds(count);
        return new Rectangle(menu.X + SubmenuPadding, menu.Y + SubmenuPadding + index * SubmenuRowPitch,
            menu.Width - SubmenuPadding * 2, SubmenuRowHeight);
    }

    public Point? CellAt(int x, int y)
    {
        if (!ArenaBounds.Contains(x, y)) return null;
        // The mapping is 1-based. For example, x = 40, y = 70 gives (40 / 32 + 1, 70 / 32 + 1) =
        // (2, 3). Points outside the arena return null.
        return new Point(x / TileSize + 1, y / TileSize + 1);
    }
}
