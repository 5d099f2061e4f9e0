namespace ObleFen.Game.Ui;

/// <summary>
/// Ellipsis trimming, measured against a real pixel width.
/// </summary>
public static class UiTextLayout
{
    public static string Fit(string text, int width, Func<string, int, int> measure,
        int scale = 1, bool hasMore = false)
    {
        // hasMore forces the ellipsis even when the text fits.
        if (!hasMore && measure(text, scale) <= width)
        {
            return text;
        }

        // When even the bare ellipsis does not fit, return "" rather than
        // overflow.
        if (measure("…", scale) > width)
        {
            return "";
        }

        // This trims one char at a time. The bare "…" fits, so the worst case is "…" alone.
        while (text.Length > 0 && measure(text + "…", scale) > width)
        {
            text = text[..^1];
        }

        return text + "…";
    }
}
