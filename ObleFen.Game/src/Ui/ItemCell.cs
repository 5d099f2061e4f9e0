/*
 * Renders one item cell through a canvas, and the SpriteBatch overload simply wraps the batch. A
 * frame tier of zero draws the empty-slot nine-slice and shrinks the icon into the theme's icon
 * well; any other tier lets the icon fill the whole cell. When the icon cannot be drawn, the first
 * letter of the name stands in for it. An equipped marker and a stack count are then drawn on top.
 */
using System.Globalization;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>A grid cell showing one item: empty cells and missing icons degrade gracefully into a letter.</summary>
public static class ItemCell
{
    private static readonly Color StackInk = new(224, 200, 120);

    public static void Draw(UiContext ui, SpriteBatch batch, Rectangle cell, string bareName, int count,
        ItemCatalogData? catalog, Color? tint = null, bool equipped = false)
        => Draw(ui, new SpriteBatchUiCanvas(ui, batch), cell, bareName, count, catalog, tint, equipped);

    public static void Draw(UiContext ui, IUiCanvas canvas, Rectangle cell, string bareName, int count,
        ItemCatalogData? catalog, Color? tint = null, bool equipped = false)
    {
        string key = ItemSprites.Key(catalog);
        int frame = ItemSprites.FrameTier(catalog);
        var iconBounds = cell;
        if (frame == 0)
        {
            canvas.DrawNineSlice("ui.slot.empty", cell, tint);
            iconBounds = UiTheme.IconWell(cell);
        }
        // DrawItemIcon returning false triggers the letter fallback, but an empty name draws
        // nothing.
        if (!canvas.DrawItemIcon(key, frame, iconBounds, tint) && bareName.Length > 0)
            canvas.Text(bareName[..1], cell.X + cell.Width / 3, cell.Y + cell.Height / 3, UiChrome.Muted, 1);
        if (equipped) canvas.DrawIcon("ui.slot.equipped", new Rectangle(cell.X + 2, cell.Y + 2, 9, 9), tint);
        // Counts of one or less get no label; for a count of 12, "×12" is right-aligned three
        // pixels inside the right edge, using the measured width.
        if (count > 1)
        {
            var label = "×" + count.ToString(CultureInfo.InvariantCulture);
            // Stack count in the bottom-right corner.
            canvas.Text(label, cell.Right - 3 - ui.Font.Measure(label), cell.Bottom - 12, StackInk);
        }
    }
}
