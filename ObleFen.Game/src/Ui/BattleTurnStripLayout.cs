using System.Linq;
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>Pixel layout for the top turn order and its local-only expansion.</summary>
public sealed class BattleTurnStripLayout
{
    private const int ShownTurns = 3;
    private const int CellPadding = 4;
    private const int CellNameTop = 5;
    /// <summary>
    /// This is 16 + 3×2 = 22, so the side label sits at 22 + 24 + 2 = 48 from the cell top.
    /// </summary>
    private const int CellPortraitTop = 16 + ShownTurns * 2;
    private const int CellPortraitHeight = 24;
    private const int CellSideTop = CellPortraitTop + CellPortraitHeight + 2;
    private const int PlusTextTop = 16;
    private const int QueueTurns = 10;
    private const int PanelHeaderTextTop = 5;
    private const int QueuePortraitSize = 20;
    private const int QueuePortraitTop = 4;
    private const int QueueTextTop = PanelHeaderTextTop + 1;
    private const int Padding = 8;

    /// <summary>The turns past the preview cells, listed in the dropdown.</summary>
    public IReadOnlyList<TurnEntry> Queue { get; } = Array.Empty<TurnEntry>();
    /// <summary>The dropdown list's panel.</summary>
    public Rectangle QueuePanel { get; } = Rectangle.Empty;
    /// <summary>Per-turn row bounds in the queue panel.</summary>
    public IReadOnlyList<Rectangle> Rows { get; } = Array.Empty<Rectangle>();

    public BattleTurnStripLayout(
        BattleState state,
        BattleHudLayout hud,
        string localOwner,
        int? playbackSlot = null)
    {
        var tray = hud.TurnStripBounds;
        // The tray grows 8px on each side horizontally and 6px (ShownTurns × 2) above and below.
        // That is 16px wider and 12px taller than the strip bounds.
        tray.Inflate(Padding, ShownTurns * 2);
        Tray = tray;
        // Overflow means more than three living combatants. In that case the order is capped at 3
        // + 10 = 13 entries; otherwise no cap is passed.
        var overflow = BattleTurnOrder.CountLiving(state.Combatants) > ShownTurns;
        var upcoming = BattleTurnOrder.Upcoming(
            state, localOwner, overflow ? ShownTurns + QueueTurns : null, playbackSlot);
        Combatants = upcoming.Take(ShownTurns).ToArray();
        // The count includes the toggle so the HUD spaces the cells with room for it. For example,
        // 3 combatants plus overflow gives 4 cells, with the plus at index 3.
        var cellCount = Combatants.Count + (overflow ? 1 : 0);
        var cells = new Rectangle[Combatants.Count];
        for (var i = 0; i < cells.Length; i++)
            cells[i] = hud.TurnCell(i, cellCount);
        Cells = cells;
        // The plus replaces the fourth cell — a small control, not a clickable combatant.
        PlusBounds = overflow
            ? hud.TurnCell(ShownTurns, cellCount)
            : null;
        // Without overflow, Queue, QueuePanel and Rows keep their empty defaults. QueueOpenAt then
        // returns false and ContainsPointer finds no rows.
        if (PlusBounds is not null)
        {
            // This holds whatever follows the first three entries, which may be fewer than ten or
            // none at all.
            Queue = upcoming.Skip(ShownTurns).ToArray();
            QueuePanel = hud.TurnQueueBounds(Queue.Count);
            var rows = new Rectangle[Queue.Count];
            for (var i = 0; i < rows.Length; i++)
                rows[i] = hud.TurnQueueRow(i, Queue.Count);
            Rows = rows;
        }
    }

    /// <summary>The backing plate, grown from <see cref="BattleHudLayout.TurnStripBounds"/>.</summary>
    public Rectangle Tray { get; }
    /// <summary>Up to three upcoming entries shown as cells.</summary>
    public IReadOnlyList<TurnEntry> Combatants { get; }
    /// <summary>Per-turn cell bounds, one per <see cref="Combatants"/> entry.</summary>
    public IReadOnlyList<Rectangle> Cells { get; }
    /// <summary>The toggle cell, or null when the whole order fits the preview.</summary>
    public Rectangle? PlusBounds { get; }
    /// <summary>The queue panel's "Next turns" label origin.</summary>
    public Point QueueHeaderPosition => new(QueuePanel.X + Padding, QueuePanel.Y + PanelHeaderTextTop);

    /// <summary>The "+" glyph's cell-centre origin within its toggle cell.</summary>
    public static Point PlusTextPosition(Rectangle plus) => new(plus.Center.X, plus.Y + PlusTextTop);

    /// <summary>The name's cell-centre origin, before width fitting.</summary>
    public Point CellNamePosition(int index) =>
        new(Cells[index].Center.X, Cells[index].Y + CellNameTop);

    /// <summary>The width the name is fit to, inside the cell's padding.</summary>
    public int CellNameWidth(int index) => Cells[index].Width - CellPadding * 2;

    /// <summary>The portrait thumbnail, fit within the cell.</summary>
    public Rectangle CellPortraitBounds(int index)
    {
        // Example: a 60px-wide cell at (x, y) gives a portrait at (x+4, y+22) sized 52×24.
        var cell = Cells[index];
        return new Rectangle(
            cell.X + CellPadding, cell.Y + CellPortraitTop, cell.Width - CellPadding * 2, CellPortraitHeight);
    }

    /// <summary>The side label's cell-centre origin.</summary>
    public Point CellSidePosition(int index) =>
        new(Cells[index].Center.X, Cells[index].Y + CellSideTop);

    /// <summary>The queue-row portrait thumbnail.</summary>
    public Rectangle QueuePortraitBounds(int index) =>
        new(Rows[index].X, Rows[index].Y + QueuePortraitTop, QueuePortraitSize, QueuePortraitSize);

    /// <summary>The queue-row name's left-edge origin, after the portrait and padding.</summary>
    public Point QueueNamePosition(int index) =>
        new(Rows[index].X + QueuePortraitSize + Padding, Rows[index].Y + QueueTextTop);

    /// <summary>The name width the side label leaves free at the row's right edge.</summary>
    public int QueueNameWidth(int index, int sideWidth) =>
        Rows[index].Width - QueuePortraitSize - Padding * 2 - sideWidth;

    /// <summary>The side label's left-edge origin, right-aligned in its row.</summary>
    public Point QueueSidePosition(int index, int sideWidth) =>
        new(Rows[index].Right - sideWidth, Rows[index].Y + QueueTextTop);

    /// <summary>
    /// The dropdown's next open state from one pointer position: opens on the toggle, keeps the panel
    /// open while the pointer stays on it, and closes on anything outside both.
    /// </summary>
    public bool QueueOpenAt(Point pointer, bool wasOpen)
    {
        if (PlusBounds is { } plus)
        {
            // The toggle always opens the queue whatever the prior state. The panel can only keep
            // it open, never open it.
            if (plus.Contains(pointer)) return true;
            return wasOpen && QueuePanel.Contains(pointer);
        }

        return false;
    }
    /// <summary>True when <paramref name="pointer"/> is over any strip cell, the toggle, or — with <paramref name="queueOpen"/> — the dropdown rows.</summary>
    public bool ContainsPointer(Point pointer, bool queueOpen)
    {
        foreach (var cell in Cells)
            if (cell.Contains(pointer)) return true;
        if (PlusBounds is { } plus && plus.Contains(pointer)) return true;
        // Only the rows count toward hovering, so the panel's header area keeps the queue open
        // without setting Hovering.
        return queueOpen && Rows.Any(row => row.Contains(pointer));
    }
}
