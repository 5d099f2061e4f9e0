using Microsoft.Xna.Framework;
using ObleFen.Net.Session;

namespace ObleFen.Game.Ui;

/// <summary>
/// Display rows for the chat feed: one per wrapped text row, in receipt order.
/// Each row carries the span of the sender's name inside it and that span's
/// pixel offsets so the panel highlights it without re-deriving either value.
/// </summary>
public static class ChatLayout
{
    public static IReadOnlyList<ChatRow> Rows(IReadOnlyList<ChatLine> messages,
                                              Func<string, int> measure,
                                              int maxWidth)
    {
        var rows = new List<ChatRow>();
        foreach (var m in messages)
        {
            // This is the first ordinal occurrence of the sender in the text. A null or empty
            // sender means no highlight.
            int senderAt = m.Sender is { Length: > 0 } sender
                ? m.Text.IndexOf(sender, StringComparison.Ordinal) : -1;
            // Precedence: a sender found in the text gives the fixed name colour. Otherwise Rgb is
            // read as 0xRRGGBB (0x336699 → 51, 102, 153), and failing that the named colour is
            // used.
            Color color = senderAt >= 0 ? new Color(210, 200, 225)
                : m.Rgb is int rgb ? new Color((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255)
                : DirectorColors.ToColor(m.Color);
            foreach (var wrapped in TextWrap.SourceRows(m.Text, measure, maxWidth))
            {
                // This intersects the row's span of m.Text with the sender's span, so a name
                // wrapped across rows is highlighted piece by piece.
                int from = Math.Max(wrapped.Start, senderAt);
                int to = Math.Min(wrapped.Start + wrapped.Text.Length, senderAt + (m.Sender?.Length ?? 0));
                (int Start, int Length) highlight = senderAt >= 0 && to > from
                    ? (from - wrapped.Start, to - from) : (0, 0);
                int senderOffset = 0;
                int afterSenderOffset = 0;
                if (highlight.Length > 0)
                {
                    senderOffset = measure(wrapped.Text[..highlight.Start]);
                    afterSenderOffset = senderOffset + measure(wrapped.Text.Substring(highlight.Start, highlight.Length));
                }
                rows.Add(new ChatRow(m, wrapped.Text, wrapped.Start, color, highlight,
                    senderOffset, afterSenderOffset));
            }
        }
        return rows;
    }

    /// <summary>
    /// The visible window of <paramref name="rows"/>: the slice ending at
    /// scroll (0 = newest at bottom), <paramref name="visibleRows"/> deep.
    /// </summary>
    public static IReadOnlyList<ChatRow> Window(IReadOnlyList<ChatRow> rows, int scroll, int visibleRows)
    {
        // Scroll is clamped to [0, Count − visibleRows]. With 30 rows, 10 visible and scroll 5,
        // rows 15 to 24 are shown; with fewer rows than visibleRows, all of them are.
        int end = rows.Count - Math.Clamp(scroll, 0, Math.Max(0, rows.Count - visibleRows));
        int begin = Math.Max(0, end - visibleRows);
        var visible = new List<ChatRow>(end - begin);
        for (int i = begin; i < end; i++) visible.Add(rows[i]);
        return visible;
    }
}
