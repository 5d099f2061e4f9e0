/*
 * Computes the pixel layout and display strings for a small information plate showing a name, a
 * map, gold and a clock. Create measures the texts through the given function and sizes the
 * gold/clock cell to its wider text. The persona cell gets the remaining width up to MaximumWidth,
 * and over-long persona texts are ellipsized. The result is immutable, and the row, divider and
 * hit-test rectangles are all derived from its two cells.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static ObleFen.Game.Ui.UiTheme;

namespace ObleFen.Game.Ui;

/// Immutable value view of the retail BasicInfo plate.
public sealed class BasicInfoPlateModel
{
    public const int MaximumWidth = 400, IconSize = 14, IconAdvance = 20, RowHeight = 16;
    const int Margin = 6, HorizontalPadding = 12, TopPadding = 8, BottomPadding = 10;
    const int RowGap = 6, CellGap = 12, DividerWidth = 4;
    /// <summary>
    /// 16 + 6 + 16 = 38 pixels, enough for two stacked rows.
    /// </summary>
    const int CellHeight = RowHeight + RowGap + RowHeight;
    /// <summary>
    /// The 12-pixel left padding, the 12-pixel cell gap and 12 pixels past the right cell add up to
    /// 36.
    /// </summary>
    const int HorizontalChrome = 36;
    /// Day window for the sun/moon clock icon decision.
    public const int FirstDayPhase = 8, LastDayPhase = 20;

    /// Pixel-space plate in the remote root's translated coordinates; empty for absent snapshots.
    public Rectangle Bounds { get; private init; }
    /// Persona rows fill the left cell and gold/clock the right; the 4-pixel divider sits between both cells.
    public Rectangle LeftCell { get; private init; }
    public Rectangle RightCell { get; private init; }
    public Rectangle NameRow => new(LeftCell.X, LeftCell.Y, LeftCell.Width, RowHeight);
    public Rectangle MapRow => new(LeftCell.X, LeftCell.Y + RowHeight + RowGap, LeftCell.Width, RowHeight);
    public Rectangle GoldRow => new(RightCell.X, RightCell.Y, RightCell.Width, RowHeight);
    public Rectangle ClockRow => new(RightCell.X, RightCell.Y + RowHeight + RowGap, RightCell.Width, RowHeight);
    /// <summary>
    /// Sits 4 pixels past the left cell, inside the 12-pixel gap.
    /// </summary>
    public Rectangle Divider => new(LeftCell.Right + DividerWidth, LeftCell.Y, DividerWidth, CellHeight);
    public string Name { get; private init; } = "";
    public string MapName { get; private init; } = "";
    public string GoldText { get; private init; } = "";
    public string ClockText { get; private init; } = "";
    public string ClockIconKey { get; private init; } = "";

    /// Complete passive rectangle.
    public bool HitTest(PointerTracker pointer) => pointer.Inside && Bounds.Contains(pointer.X, pointer.Y);

    /// Render supplied provider formatting, ellipsize persona text, and never send anything.
    public static BasicInfoPlateModel Create(string name, string mapName, int gold, string clock, int? skyPhase,
        Func<string, int> measure)
    {
        string goldText = FormatGold(gold), timeText = clock;
        // With gold "1,234" measuring 40 and the clock 35, the right cell is 20 + 40 = 60 wide.
        int goldWidth = IconAdvance + Math.Max(measure(goldText), measure(timeText));
        // Continuing that example, the persona cell may use at most 400 - 36 - 60 = 304 pixels.
        int maximumPersonaWidth = MaximumWidth - HorizontalChrome - goldWidth;
        // With a name of 120 and a map of 90, the persona cell is max(120, 20 + 90) = 120, which
        // gives a plate 216 wide and 8 + 38 + 10 = 56 high.
        int personaWidth = Math.Min(Math.Max(measure(name), IconAdvance + measure(mapName)), maximumPersonaWidth);
        return new()
        {
            Name = Ellipsize(name, personaWidth, measure),
            MapName = Ellipsize(mapName, personaWidth - IconAdvance, measure),
            GoldText = goldText,
            ClockText = timeText,
            ClockIconKey = ClockIconForPhase(skyPhase),
            Bounds = new(Margin, Margin, HorizontalChrome + personaWidth + goldWidth, TopPadding + CellHeight + BottomPadding),
            LeftCell = new(Margin + HorizontalPadding, Margin + TopPadding, personaWidth, CellHeight),
            RightCell = new(Margin + HorizontalPadding + personaWidth + CellGap, Margin + TopPadding, goldWidth, CellHeight)
        };
    }
    /// <summary>
    /// Invariant N0 groups thousands with commas, so 1234567 becomes "1,234,567".
    /// </summary>
    public static string FormatGold(int gold) => gold.ToString("N0", CultureInfo.InvariantCulture);
    public static string FormatClock(TimeSpan time)
        => time.ToString(@"hh\:mm", CultureInfo.InvariantCulture);

    /// A missing atmosphere phase retains classic Sun, and 8..20 inclusive is Sun.
    public static string ClockIconForPhase(int? phase) => phase is null or (>= FirstDayPhase and <= LastDayPhase)
        ? "ui.icon.time.sun"
        : "ui.icon.time.moon";
    static string Ellipsize(string text, int width, Func<string, int> measure)
    {
        if (measure(text) <= width) return text;
        if (measure("...") > width) return "";
        // Cuts happen only at text-element starts, so a base character is never split from its
        // combining marks.
        int[] starts = StringInfo.ParseCombiningCharacters(text);
        int low = 0, high = starts.Length - 1;
        // Binary search for the longest prefix that still fits with "..."; index 0 (an empty
        // prefix) is known to fit from the check above.
        while (low < high)
        {
            // Rounding the midpoint up keeps the loop moving when low is set to middle.
            int middle = low + (high - low + 1) / 2;
            if (measure(text[..starts[middle]] + "...") <= width) low = middle;
            else high = middle - 1;
        }
        return text[..starts[low]] + "...";
    }
}
