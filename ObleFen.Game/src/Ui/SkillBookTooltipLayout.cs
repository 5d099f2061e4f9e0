/*
 * Wraps the tooltip text once: first the skill description, then each ladder band, with the band's
 * range attached only to its first wrapped line. When the rows overflow the body, a hint row goes
 * first and only a clamped window of rows is kept, and the box is anchored to the body's
 * bottom-right corner.
 */
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>Wrap-once tooltip: description and level-band text.</summary>
public sealed class SkillBookTooltipLayout
{
    public SkillBookTooltipLayout(SkillBookSkill skill, Rectangle body, Func<string, int, IReadOnlyList<string>> wrap, int lineHeight,
        int scroll = 0)
    {
        int maxWidth = Math.Min(600, body.Width);
        // Text wraps 20 pixels narrower than the box, which is at most 600 pixels wide.
        var rows = wrap(skill.Description, maxWidth - 20).Select(text => new SkillBookTooltipRow(text)).ToList();
        foreach (var band in skill.Ladder)
        {
            var range = band.Range;
            var lines = wrap(band.Text, maxWidth - 20);
            for (var i = 0; i < lines.Count; i++)
                rows.Add(new SkillBookTooltipRow(lines[i], i == 0 ? range : ""));
        }
        // For example, body height 216 and line height 20 give (216 - 16) / 20 = 10 rows.
        var maxTextRows = Math.Max(1, (body.Height - 16) / lineHeight);
        if (rows.Count > maxTextRows) rows.Insert(0, new SkillBookTooltipRow("Shift + wheel: scroll ladder"));
        Lines = rows.Select(row => row.Text).ToArray();
        var visible = Math.Min(maxTextRows, rows.Count);
        // Scroll counts rows including the hint and is capped so the last window is still full.
        Scroll = Math.Clamp(scroll, 0, Math.Max(0, rows.Count - maxTextRows));
        VisibleRows = rows.Skip(Scroll).Take(visible).ToArray();
        VisibleLines = VisibleRows.Select(row => row.Text).ToArray();
        Bounds = new Rectangle(body.Right - maxWidth, body.Bottom - visible * lineHeight - 16, maxWidth, visible * lineHeight + 16);
    }

    public Rectangle Bounds { get; }
    public IReadOnlyList<string> Lines { get; }
    public IReadOnlyList<string> VisibleLines { get; }
    public IReadOnlyList<SkillBookTooltipRow> VisibleRows { get; }
    public int Scroll { get; }
}

public sealed record SkillBookTooltipRow(string Text, string Range = "");
