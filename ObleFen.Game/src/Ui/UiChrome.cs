using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// The one chrome language: every surface takes its skin from here, never
/// from its own constants.
/// </summary>
public static class UiChrome
{
    /// <summary>
    /// WindowContent insets 14px at the sides and bottom and 40px at the top. A window at (100, 50,
    /// 400, 300) gives (114, 90, 372, 246).
    /// </summary>
    public const int ContentInset = 14;
    public const int PlaqueInset = 8;

    public static readonly Color Muted = new(158, 145, 120);
    public static readonly Color Gain = new(93, 191, 110);
    public static readonly Color Bone = new(235, 222, 194);

    public static void DataWell(IUiCanvas canvas, Rectangle bounds,
        bool selected = false, float alpha = 1, Rectangle? clip = null)
    {
        canvas.DrawNineSlice("ui.inset", bounds, Color.White * alpha, clip);
        if (selected)
        {
            canvas.DrawNineSlice("ui.slot.highlight", bounds, Color.White * alpha, clip);
        }
    }

    /// <summary>
    /// One button, every font and every enabled state. A selected button
    /// holds the pressed art, so tabs read as held rather than as hovered.
    /// </summary>
    public static void Button(IUiCanvas canvas, BitmapFont font, Rectangle bounds,
        string label, Point mouse, bool enabled = true, Color? accent = null,
        bool selected = false, Rectangle? clip = null)
    {
        // A control clipped out of its carrier is not there: the pointer in
        // the band behind a scrolled-off button hovers nothing.
        bool hovered = bounds.Contains(mouse) && (clip == null || clip.Value.Contains(mouse));
        // Disabled wins over selected, and selected wins over hover.
        string art = !enabled ? "ui.button.disabled"
            : selected ? "ui.button.pressed"
            : hovered ? "ui.button.hover"
            : "ui.button.normal";
        canvas.DrawNineSlice(art, bounds, Color.White, clip);

        // A disabled button is always Muted; the accent is ignored.
        var colour = !enabled ? Muted : accent ?? Bone;
        // The label is trimmed to the width less 12, leaving 6px each side.
        var shown = UiTextLayout.Fit(label, bounds.Width - 12, font.Measure);
        if (clip == null)
        {
            canvas.TextCentered(shown, bounds.Center.X, bounds.Center.Y - font.LineHeight / 2, colour);
            return;
        }

        // Partially hidden labels are drawn clipped to the visible part.
        var visible = Rectangle.Intersect(bounds, clip.Value);
        // x is taken from the whole button, so a partly hidden label stays where it would sit
        // unclipped.
        var x = bounds.Center.X - font.Measure(shown) / 2;
        canvas.TextClipped(shown, x, bounds.Center.Y - font.LineHeight / 2, colour, visible);
    }

    /// <summary>
    /// One tab, for the strips that switch what their window holds.
    /// </summary>
    public static void Tab(IUiCanvas canvas, BitmapFont font, Rectangle bounds,
        string label, bool active)
    {
        canvas.DrawNineSlice(active ? "ui.tab.active" : "ui.tab.inactive", bounds, Color.White);
        // The active tab's text is gold; the rest stay muted.
        canvas.TextCentered(label, bounds.Center.X, bounds.Center.Y - font.LineHeight / 2,
            active ? UiTheme.GoldTint : Muted);
    }

    /// <summary>
    /// Gold caption with a 3px divider under it.
    /// </summary>
    public static void Section(IUiCanvas canvas, BitmapFont font, Rectangle bounds,
        string title, string counter = "")
    {
        // The title is uppercased and outlined at full alpha.
        canvas.TextShadowed(title.ToUpperInvariant(), bounds.X, bounds.Y, UiTheme.GoldTint, 1);
        if (counter.Length > 0)
        {
            // Flush with the pane's right edge, muted.
            canvas.Text(counter, bounds.Right - font.Measure(counter), bounds.Y, Muted);
        }

        // The divider is 3px tall with its top at bounds.Bottom - 4, leaving 1px below it inside
        // bounds.
        canvas.DrawNineSlice("ui.divider", new Rectangle(bounds.X, bounds.Bottom - 4,
            bounds.Width, 3), Color.White);
    }

    /// <summary>
    /// The window foot: a top rule with the key hints printed under it.
    /// Entries are separated by '·'; within each, the text before the first
    /// space is the key, drawn in gold, and the rest the label, drawn muted.
    /// </summary>
    public static void Hints(IUiCanvas canvas, BitmapFont font, Rectangle bounds, string text)
    {
        canvas.DrawNineSlice("ui.divider", new Rectangle(bounds.X, bounds.Y, bounds.Width, 3), Color.White);
        int hintX = bounds.X;
        // Empty entries and the space around each '·' are dropped. For example, "Esc Close · Enter
        // OK" yields key "Enter" with action " OK".
        foreach (var group in text.Split(['·'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The separator is drawn again between entries, so spaces
            // inside an entry ("Enter  OK") survive.
            if (hintX > bounds.X)
            {
                canvas.TextClipped(" · ", hintX, bounds.Y + 10, Muted, bounds);
                hintX += font.Measure(" · ");
            }

            int space = group.IndexOf(' ');
            string key = space < 0 ? group : group[..space];
            string action = space < 0 ? "" : group[(space + 1)..];
            // Hints sit 10px under the rule. They are clipped to bounds, so a long strip is cut at
            // the right edge.
            canvas.TextClipped(key, hintX, bounds.Y + 10, UiTheme.GoldTint, bounds);
            // The key's advance includes one space before the label.
            hintX += font.Measure(key + " ");
            canvas.TextClipped(action, hintX, bounds.Y + 10, Muted, bounds);
            hintX += font.Measure(action);
        }
    }

    /// <summary>
    /// The content area inside a window's frame and title band.
    /// </summary>
    public static Rectangle WindowContent(Rectangle window) =>
        new(window.X + ContentInset, window.Y + 40,
            window.Width - 2 * ContentInset, window.Height - 40 - ContentInset);
}
