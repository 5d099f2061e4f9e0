using System.Globalization;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// Pure geometry for the bag slot row in world-space pixels; slots are numbered from 1.
public static class BagSlotRow
{
    /// <summary>
    /// A 34-pixel slot plus a 2-pixel gap.
    /// </summary>
    const int Cell = 36;
    const int LabelHeight = 24;

    /// Default slot count: 180 x 60 at the row origin.
    public const int Slots = 5;

    /// Label plus the cell band.
    public const int Height = 60;

    /// Complete selector block at the row origin.
    public static Rectangle Bounds(Point origin, int slots = Slots)
        => new(origin.X, origin.Y, Math.Max(0, slots) * Cell, Height);

    /// One 34-pixel slot right of its predecessor.
    public static Rectangle CellRect(Point origin, int bagSlot)
        => new(origin.X + (bagSlot - 1) * Cell, origin.Y + LabelHeight, 34, 34);

    /// Bag slot under the pointer, or -1.
    public static int SlotAt(Point origin, int x, int y, int slots = Slots)
    {
        // With zero or negative slots the loop never runs and -1 is returned.
        for (int slot = 1; slot <= slots; slot++)
            if (CellRect(origin, slot).Contains(x, y)) return slot;
        return -1;
    }

    /// Draw the shared item-cell component from the current session's bag list.
    /// <param name="interactive">False grays empty slots and suppresses the placeholder and highlight; the slot stays visible but dead.</param>
    public static void Draw(UiContext ui, SpriteBatch batch, Point origin, string caption, BagContainer? row,
        int highlight, bool interactive = true)
        => Draw(ui, new SpriteBatchUiCanvas(ui, batch), origin, caption, row, highlight, interactive);

    /// Draw through the shared interface seam without changing the regression SpriteBatch entry point.
    public static void Draw(UiContext ui, IUiCanvas canvas, Point origin, string caption, BagContainer? row,
        int highlight, bool interactive = true)
    {
        // A null row draws the default five slots as locked; a negative MaxBags draws none.
        int slots = row is null ? Slots : Math.Max(0, row.MaxBags);
        bool live = row is not null && interactive;
        // A null row shows no counter.
        UiChrome.Section(canvas, ui.Font, new(origin.X, origin.Y, slots * Cell, LabelHeight), caption, row is null ? "" : $"{row.Bags.Count} / {slots}");
        for (int slot = 1; slot <= slots; slot++)
        {
            var cell = CellRect(origin, slot);
            var equipped = row?.At(slot);
            if (equipped is null)
            {
                // Unlocked empty slots are live Equip receptacles; locked slots remain static.
                canvas.DrawNineSlice("ui.slot.empty", cell, live ? Color.White : Color.White * 0.35f);
                if (live)
                {
                    // Dashed outline of 4-pixel dashes every 8 pixels; a 34-pixel cell gets dashes
                    // at offsets 2, 10, 18 and 26 on each side.
                    for (int i = 2; i < cell.Width - 2; i += 8)
                    {
                        canvas.Border(new(cell.X + i, cell.Y, 4, 1), UiChrome.Muted, 2);
                        canvas.Border(new(cell.X + i, cell.Bottom - 1, 4, 1), UiChrome.Muted, 2);
                        canvas.Border(new(cell.X, cell.Y + i, 1, 4), UiChrome.Muted, 2);
                        canvas.Border(new(cell.Right - 1, cell.Y + i, 1, 4), UiChrome.Muted, 2);
                    }
                    canvas.TextCentered("+", cell.Center.X, cell.Y + 10, UiChrome.Muted);
                }
            }
            else
            {
                ItemCell.Draw(ui, canvas, cell, equipped.Item, 1, equipped.Catalog);
                // Tier is bag-specific and reads +N.
                string tier = "+" + equipped.Tier.ToString(CultureInfo.InvariantCulture);
                canvas.Text(tier, cell.X + 3, cell.Bottom - 11, UiTheme.GoldTint);
            }
            // Highlight shows only on live slots.
            if (slot == highlight && live)
                canvas.DrawNineSlice("ui.slot.highlight", cell, Color.White);
        }
    }
}
