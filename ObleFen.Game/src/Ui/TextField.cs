using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// Text-field editing: a char limit and a character filter, focus decided
/// by a click inside its box, and a caret while it has focus.
/// </summary>
public static class TextField
{
    /// <summary>
    /// Append one printable character, honouring the char limit and an
    /// optional allow-list.
    /// </summary>
    public static string Input(string value, char character, int limit = int.MaxValue,
        Func<char, bool>? accepts = null)
    {
        // Backspace removes the last character.
        if (character == '\b')
        {
            // Backspace on an empty value returns it unchanged.
            return value.Length > 0 ? value[..^1] : value;
        }

        // Control characters are never appended, so Enter and Tab leave the field alone. The limit
        // counts chars, so a limit of 0 or less accepts nothing.
        return !char.IsControl(character) && (accepts?.Invoke(character) ?? true) && value.Length < limit
            ? value + character
            : value;
    }

    /// <summary>
    /// Apply a clipboard paste to one focused field.
    /// </summary>
    public static string Paste(string value, KeyTracker keys, bool focused,
        ITextClipboard clipboard, int limit = int.MaxValue, Func<char, bool>? accepts = null)
    {
        // Paste applies only on the frame the shortcut is pressed, and only to the focused field.
        if (!focused || !PastePressed(keys, OperatingSystem.IsMacOS()))
            return value;

        var text = clipboard.GetText();
        for (int i = 0; i < text.Length; i++)
        {
            var character = text[i];
            // Paste stops once the field is full. Filtered characters are skipped rather than
            // ending it.
            if (value.Length >= limit)
                break;
            // Skipping control characters here keeps a pasted '\b' from deleting text. It also
            // pastes multi-line text as one run.
            if (char.IsControl(character))
                continue;
            value = Input(value, character, limit, accepts);
        }

        return value;
    }

    /// <summary>Command-V on macOS, Control-V elsewhere.</summary>
    public static bool PastePressed(KeyTracker keys, bool macOS) =>
        keys.Pressed(Microsoft.Xna.Framework.Input.Keys.V) &&
        (macOS
            ? keys.Down(Microsoft.Xna.Framework.Input.Keys.LeftWindows)
                || keys.Down(Microsoft.Xna.Framework.Input.Keys.RightWindows)
            : keys.Down(Microsoft.Xna.Framework.Input.Keys.LeftControl)
                || keys.Down(Microsoft.Xna.Framework.Input.Keys.RightControl));

    /// <summary>A click inside the box gives it focus.</summary>
    public static bool Clicked(PointerTracker pointer, Rectangle bounds) =>
        pointer.Clicked && bounds.Contains(pointer.X, pointer.Y);

    /// <summary>
    /// The box and its content. Callers pre-mask the value for password
    /// style fields -- masking lives with the field's content, not the box.
    /// </summary>
    public static void Draw(IUiCanvas canvas, BitmapFont font, Rectangle bounds,
        string value, bool focused, Color? color = null, bool caret = true,
        bool multiline = false)
    {
        canvas.DrawNineSlice(focused ? "ui.input.focus" : "ui.input.normal", bounds, Color.White);
        // Single-line text is centred vertically; multi-line text starts 5px below the top. The
        // content box is 6px in from each side. Math.Max keeps narrow boxes from getting a
        // negative size.
        int textY = multiline ? bounds.Y + 5 : bounds.Y + (bounds.Height - font.LineHeight) / 2;
        DrawValue(canvas, font,
            new Rectangle(bounds.X + 6, textY, Math.Max(0, bounds.Width - 12),
                multiline ? Math.Max(0, bounds.Height - 10) : font.LineHeight),
            value, focused && caret, color ?? Color.White, multiline);
    }

    /// <summary>The tail the field can show, plus the caret, inside content.</summary>
    public static void DrawValue(IUiCanvas canvas, BitmapFont font, Rectangle content,
        string value, bool caret, Color color, bool multiline = false)
    {
        if (!multiline)
        {
            // Fit the caret into the measurement, not after it: a field
            // sitting on its width limit would otherwise push the caret
            // out of the box. The shown tail starts at the first column
            // from which the rest fits.
            int caretWidth = caret ? font.Measure("_", 1) : 0;
            int start = 0;
            int end = value.Length;
            while (start < end)
            {
                int mid = start + (end - start) / 2;
                if (font.Measure(value.AsSpan(mid)) + caretWidth > content.Width)
                {
                    start = mid + 1;
                }
                else
                {
                    end = mid;
                }
            }

            // When the caret alone is wider than the box, nothing is drawn.
            string shown = caretWidth > content.Width ? ""
                : value[start..] + (caret ? "_" : "");
            DrawRow(canvas, font, shown, content.X, content.Y, content, caret, color);
            return;
        }

        // Source columns first; the caret is a width decoration, then wrap once.
        var rows = TextWrap.SourceRows(value + (caret ? "_" : ""), text => font.Measure(text, 1), content.Width);

        // Rows are clipped to the content box; only the last rows that fit
        // are shown.
        int visible = Math.Max(1, content.Height / font.LineHeight);
        int first = Math.Max(0, rows.Count - visible);
        for (int i = first; i < rows.Count; i++)
        {
            // DrawRow already peels the caret off a last-row "_" -- pass the
            // break-adjusted text, or the raw row's stale caret double-draws.
            DrawRow(canvas, font, rows[i].Text, content.X, content.Y + (i - first) * font.LineHeight,
                content, caret && i == rows.Count - 1, color);
        }
    }

    static void DrawRow(IUiCanvas canvas, BitmapFont font, string shown, int x, int y,
        Rectangle clip, bool caret, Color color)
    {
        // Only a trailing '_' with the caret flag set is split off. It is drawn in gold at the
        // measured end of the text.
        bool hasCaret = caret && shown.EndsWith('_');
        string content = hasCaret ? shown[..^1] : shown;
        canvas.TextClipped(content, x, y, color, clip);
        if (hasCaret)
        {
            canvas.TextClipped("_", x + font.Measure(content), y, UiTheme.GoldTint, clip);
        }
    }
}
