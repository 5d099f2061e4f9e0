/*
 * Lays out one party slot: a header row split into a right-aligned level label and a name area, a
 * portrait column at the left, and three stacked bar rows beside it. Create measures text through
 * the caller's width function, trims the name to fit, and returns a copy carrying the bounds and
 * strings it worked out. The other rectangles are derived from Bounds each time they are read.
 */
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

public readonly record struct PartySlotLayout(Rectangle Bounds)
{
    public Rectangle NameBounds { get; private init; }

    public Rectangle LevelBounds { get; private init; }

    public string NameText { get; private init; } = "";

    public string LevelText { get; private init; } = "";

    public static PartySlotLayout Create(
        Rectangle bounds, string name, int level, Func<string, int> measure)
    {
        var layout = new PartySlotLayout(bounds);
        var header = layout.Header;
        string levelText = $"Lv {level}";
        int levelWidth = measure(levelText) + 1;
        var levelBounds = new Rectangle(
            header.Right - levelWidth, header.Y, levelWidth, header.Height);
        var nameBounds = new Rectangle(
            header.X, header.Y, levelBounds.Left - header.X - 8, header.Height);

        // The name is first cut to twelve characters, then shortened one character at a time until
        // its measured width plus one fits. A name area of zero or negative width leaves it empty.
        string nameText = name.Length <= 12 ? name : name[..12];
        while (nameText.Length > 0 && measure(nameText) + 1 > nameBounds.Width)
        {
            nameText = nameText[..^1];
        }

        return layout with
        {
            NameBounds = nameBounds,
            LevelBounds = levelBounds,
            NameText = nameText,
            LevelText = levelText,
        };
    }

    public Rectangle Header => new(Bounds.X + 8, Bounds.Y + 5, Bounds.Width - 16, 16);

    public Rectangle Portrait => new(Bounds.X + 8, Bounds.Y + 20, 52, Bounds.Height - 26);

    public Rectangle HpBar => Bar(22);

    public Rectangle SpBar => Bar(42);

    public Rectangle XpBar => Bar(62);

    /// <summary>
    /// Bars start 8 past the portrait and end 8 short of the slot's right edge. For a 212-wide slot
    /// at x 870, left is 878+52+8=938 and width is 1082-8-938=136.
    /// </summary>
    private Rectangle Bar(int offset)
    {
        int left = Portrait.Right + 8;
        return new Rectangle(left, Bounds.Y + offset, Bounds.Right - 8 - left, 16);
    }
}
