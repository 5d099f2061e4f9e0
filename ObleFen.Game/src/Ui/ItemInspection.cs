/*
 * Lays out and draws an item tooltip: a nine-slice box with the name, stack count, label/value
 * rows, usable classes and a description or loading line at the bottom. PreferredHeight sizes the
 * box from the same rows Draw renders, and both first drop details whose item name does not match.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

public static class ItemInspection
{
    public static int PreferredHeight(string name, ItemInfo? info)
    {
        info = MatchingInfo(name, info);
        // Null info makes the comparison false, so no class row is counted.
        var extra = info?.AllowedClasses.Count > 0 ? 1 : 0;
        // Missing info still counts one line, for the loading text. Example: null info gives three
        // rows plus that line, 46 + 4 * 16 + 8 = 118.
        var description = info is not null && info.Description.Length <= 0 ? 0 : 1;
        return 46 + (Fields(info).Count + extra + description) * 16 + 8;
    }

    public static void Draw(UiContext ui, SpriteBatch batch, Rectangle box, string name, int count, ItemInfo? info)
    {
        Draw(new SpriteBatchUiCanvas(ui, batch), box, name, count, info);
    }

    public static void Draw(IUiCanvas canvas, Rectangle box, string name, int count, ItemInfo? info)
    {
        info = MatchingInfo(name, info);
        canvas.DrawNineSlice("ui.tooltip", box, Color.White);
        var left = box.X + 8;
        canvas.TextClipped(Bag.BareName(name), left, box.Y + 8, Color.White, box);
        if (count > 1) canvas.TextClipped($"Stack {count}", left, box.Y + 24, UiChrome.Muted, box);

        var status = info is null ? "loading details…" : info.Description;
        // Rows are clipped to stop above the bottom status line, leaving 16 pixels when there is
        // one and 8 otherwise.
        var rows = new Rectangle(box.X, box.Y + 46, box.Width,
            Math.Max(0, box.Height - 46 - (status.Length > 0 ? 16 : 8)));
        var y = box.Y + 46;
        foreach (var (label, value) in Fields(info))
        {
            canvas.TextClipped(label, left, y, UiChrome.Muted, rows);
            canvas.TextClipped(value, left + 74, y, Color.White, rows);
            y += 16;
        }

        if (info?.AllowedClasses.Count > 0)
        {
            canvas.TextClipped("Usable: " + string.Join(", ", info.AllowedClasses), left, y, UiChrome.Muted, rows);
        }

        if (status.Length > 0) canvas.TextClipped(status, left, box.Bottom - 16, UiChrome.Muted, box);
    }

    private static ItemInfo? MatchingInfo(string name, ItemInfo? info)
    {
        // Info for a different item is treated as not loaded yet.
        return info is not null && string.Equals(Bag.BareName(name), info.Item, StringComparison.Ordinal)
            ? info
            : null;
    }

    private static List<(string Label, string Value)> Fields(ItemInfo? info)
    {
        // Category, weight and tier rows are always present, shown as a dash until info is
        // available.
        var fields = new List<(string Label, string Value)>
        {
            ("Category", Dash(info?.Category)),
            ("Weight", Dash(info?.Weight)),
            ("Tier", Dash(ItemSprites.RarityGradeLabel(info?.Catalog))),
        };
        if (info is null) return fields;
        if (info.Grip.Length > 0) fields.Add(("Grip", info.Grip));
        fields.AddRange(ItemEffects.Fields(info));
        return fields;
    }

    private static string Dash(string? value)
    {
        return string.IsNullOrEmpty(value) ? "—" : value;
    }
}
