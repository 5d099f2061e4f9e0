namespace ObleFen.Game.Ui;

/// <param name="Start">Index in the source text where the row begins.</param>
/// <param name="Text">The row as drawn.</param>
public readonly record struct WrappedTextRow(int Start, string Text);

/// <summary>
/// Rows are measured in pixels through the caller's measure function, not
/// in characters.
/// </summary>
public static class TextWrap
{
    /// <summary>
    /// Every source line starts a new row. A line wider than maxWidth breaks
    /// at the last space that fits, or mid-word when there is none; the
    /// spaces at such a break are dropped.
    /// </summary>
    public static List<WrappedTextRow> SourceRows(string text, Func<string, int> measure, int maxWidth)
    {
        var rows = new List<WrappedTextRow>();
        int sourceStart = 0;
        while (true)
        {
            // Lines split on '\n'. A trailing '\r' is dropped so CRLF wraps like LF.
            int sourceEnd = text.IndexOf('\n', sourceStart);
            int lineEnd = sourceEnd < 0 ? text.Length : sourceEnd;
            if (lineEnd > sourceStart && text[lineEnd - 1] == '\r')
            {
                lineEnd--;
            }

            // An empty line, or empty text, still yields one empty row. For example, "a\n" gives
            // two rows: "a" and "".
            if (sourceStart == lineEnd)
            {
                rows.Add(new WrappedTextRow(sourceStart, ""));
            }

            while (sourceStart < lineEnd)
            {
                // FittingPrefix returns at least 1, so each row advances even when one character
                // is wider than maxWidth.
                int end = sourceStart + FittingPrefix(text, sourceStart, lineEnd, measure, maxWidth);

                // The rest of the line fits: it is the last row, as written.
                if (end == lineEnd)
                {
                    rows.Add(new WrappedTextRow(sourceStart, text[sourceStart..lineEnd]));
                    break;
                }

                // Mid-source break: retreat to the last space inside the range.
                if (text[end] != ' ')
                {
                    // The search runs back from end - 1 to sourceStart. A space at the row start,
                    // or one preceded only by whitespace, would leave a blank row, so the break
                    // stays mid-word.
                    int space = text.LastIndexOf(' ', end - 1, end - sourceStart);
                    if (space > sourceStart && !text.AsSpan(sourceStart, space - sourceStart).IsWhiteSpace())
                    {
                        end = space;
                    }
                }

                int skip = end;
                while (skip < lineEnd && text[skip] == ' ')
                {
                    skip++;
                }

                int rowEnd = end;
                while (rowEnd > sourceStart && text[rowEnd - 1] == ' ')
                {
                    rowEnd--;
                }

                // A row made only of spaces keeps them rather than becoming empty.
                if (rowEnd == sourceStart)
                {
                    rowEnd = end;
                }

                rows.Add(new WrappedTextRow(sourceStart, text[sourceStart..rowEnd]));
                // The next row starts past the break's spaces, so Start can jump beyond the
                // previous row's Text.
                sourceStart = skip;
            }

            if (sourceEnd < 0)
            {
                return rows;
            }
            sourceStart = sourceEnd + 1;
        }
    }

    static int FittingPrefix(string text, int start, int end,
        Func<string, int> measure, int maxWidth)
    {
        int full = end - start;
        int lo = 0, hi = 1;
        // hi doubles (1, 2, 4, ...) up to the line length, then a binary search runs between lo,
        // which fits, and hi, which does not. For example, with 10 characters where 6 fit, the
        // probes are 1, 2, 4 and 8, then the search settles on 6.
        while (measure(text[start..(start + hi)]) <= maxWidth)
        {
            lo = hi;
            if (hi == full)
            {
                return hi;
            }
            hi = Math.Min(full, hi * 2);
        }

        while (hi - lo > 1)
        {
            int mid = lo + (hi - lo) / 2;
            if (measure(text[start..(start + mid)]) <= maxWidth)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }
        // lo is 0 when even the first character is too wide; one character is forced through.
        return Math.Max(1, lo);
    }
}
