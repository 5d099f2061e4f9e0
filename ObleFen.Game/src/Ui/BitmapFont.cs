using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Game.Assets;

namespace ObleFen.Game.Ui;

/// <summary>
/// A bitmap font parsed from the classic `.fnt` descriptor format: a plain-text
/// header with one `char id=… x=… y=… width=… height=… xoffset=… yoffset=…
/// xadvance=…` line per glyph. Glyph pixels live in an atlas page drawn
/// through <see cref="PakAtlas"/>.
/// </summary>
public sealed class BitmapFont
{
    private readonly PakAtlas _atlas;
    private readonly string _pageKey;
    private readonly Dictionary<char, Glyph> _glyphs;
    private readonly int _spaceAdvance;

    /// <summary>Full glyph height including leading, in unscaled pixels.</summary>
    public int LineHeight { get; }

    private BitmapFont(PakAtlas atlas, string pageKey, Dictionary<char, Glyph> glyphs, int lineHeight)
    {
        _atlas = atlas;
        _pageKey = pageKey;
        _glyphs = glyphs;
        LineHeight = lineHeight;
        // Without a space glyph, spaces and any unmapped character advance a quarter of the line
        // height (16 → 4 px). Measure and Draw both use this width, so wrapping agrees with what
        // is drawn.
        _spaceAdvance = glyphs.TryGetValue(' ', out var space) ? space.XAdvance : lineHeight / 4;
    }

    /// <summary>Parses a `.fnt` descriptor.</summary>
    public static BitmapFont Load(PakAtlas atlas, string fntDataKey, string pageKey)
    {
        var text = Encoding.UTF8.GetString(atlas.ReadData(fntDataKey));
        var glyphs = new Dictionary<char, Glyph>();
        int lineHeight = 0;
        foreach (var raw in text.Split('\n'))
        {
            // CRLF descriptors leave a trailing '\r' after the '\n' split. It is stripped so the
            // last value on each line still parses.
            var line = raw.TrimEnd('\r');
            var trimmed = line.AsSpan().Trim();
            // Only `common` supplies the line height; without it the fallback
            // below applies.
            if (trimmed.StartsWith("common"))
            {
                lineHeight = ReadInt(line, "lineHeight", lineHeight);
            }
            else if (trimmed.StartsWith("char ") || trimmed.SequenceEqual("char"))
            {
                int id = ReadInt(line, "id", -1);
                // A missing id reads as -1 and is skipped, as are ids above char.MaxValue. A
                // repeated id replaces the earlier glyph.
                if (id < 0 || id > char.MaxValue) continue;
                glyphs[(char)id] = new Glyph(
                    new Rectangle(
                        ReadInt(line, "x", 0), ReadInt(line, "y", 0),
                        ReadInt(line, "width", 0), ReadInt(line, "height", 0)),
                    ReadInt(line, "xoffset", 0),
                    ReadInt(line, "yoffset", 0),
                    ReadInt(line, "xadvance", 0));
            }
        }
        // A missing or non-positive lineHeight falls back to 16.
        return new BitmapFont(atlas, pageKey, glyphs, lineHeight > 0 ? lineHeight : 16);
    }

    /// <summary>Pixel width of <paramref name="text"/> at <paramref name="scale"/> ≥ 1.</summary>
    public int Measure(string text, int scale = 1) => Measure(text.AsSpan(), scale);

    /// <summary>Allocation-free measure over a span of characters.</summary>
    public int Measure(ReadOnlySpan<char> text, int scale = 1)
    {
        // This is the sum of advances only. XOffset is not counted, so a glyph drawn with an
        // offset can reach past the measured width.
        int width = 0;
        foreach (char ch in text) width += Advance(ch);
        return width * scale;
    }

    /// <summary>
    /// Draws <paramref name="text"/> with its top-left corner at <paramref name="x"/>,
    /// <paramref name="y"/>, every pixel expanded <paramref name="scale"/>-fold.
    /// </summary>
    public void Draw(SpriteBatch batch, string text, int x, int y, Color color, int scale = 1)
        => Draw(batch, text, x, y, color, scale, bounds: null);

    /// <summary>
    /// Draws <paramref name="text"/> starting at <paramref name="x"/>,
    /// <paramref name="y"/>, clipped to <paramref name="bounds"/>.
    /// </summary>
    public void DrawClipped(SpriteBatch batch, string text, int x, int y,
                            Color color, Rectangle bounds, int scale = 1)
        => Draw(batch, text, x, y, color, scale, bounds);

    private void Draw(SpriteBatch batch, string text, int x, int y, Color color,
                      int scale, Rectangle? bounds)
    {
        int pen = x;
        foreach (char ch in text)
        {
            if (!_glyphs.TryGetValue(ch, out var glyph))
            {
                // Unmapped characters draw nothing but advance by the space width, matching
                // Advance.
                pen += _spaceAdvance * scale;
                continue;
            }
            // Zero-sized glyphs such as a space have no pixels to draw and only move the pen.
            if (glyph.Source.Width <= 0 || glyph.Source.Height <= 0)
            {
                pen += glyph.XAdvance * scale;
                continue;
            }
            var source = glyph.Source;
            var destination = new Rectangle(
                pen + glyph.XOffset * scale, y + glyph.YOffset * scale,
                source.Width * scale, source.Height * scale);
            if (bounds is { } clip)
            {
                (source, destination) = GlyphClip.Crop(source, destination, clip);
            }
            // Cropping leaves an empty rectangle when the glyph lies wholly outside the clip.
            if (destination.Width > 0 && destination.Height > 0)
            {
                _atlas.DrawRegion(batch, _pageKey, source, destination, color);
            }
            // The pen advances even for clipped-away glyphs, so later characters keep their
            // positions.
            pen += glyph.XAdvance * scale;
        }
    }

    /// <summary>
    /// Greedy word-wrap into rows whose <see cref="Measure"/> width stays at or
    /// under <paramref name="maxWidth"/>.
    /// </summary>
    public List<string> Wrap(string text, int maxWidth, int scale = 1)
    {
        var rows = new List<string>();
        // Empty text or a non-positive width yields no rows.
        if (text.Length == 0 || maxWidth <= 0) return rows;
        var current = new StringBuilder();
        foreach (var word in text.Split(' '))
        {
            // A word wider than maxWidth on its own is broken mid-word rather
            // than allowed to overflow.
            foreach (var piece in Split(word, maxWidth, scale))
            {
                var candidate = current.Length == 0 ? piece : current + " " + piece;
                // A row breaks only when it already holds something, so every row holds at least
                // one piece.
                if (current.Length > 0 && Measure(candidate, scale) > maxWidth)
                {
                    rows.Add(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0) current.Append(' ');
                current.Append(piece);
            }
        }
        if (current.Length > 0) rows.Add(current.ToString());
        return rows;
    }

    /// <summary>
    /// Greedy character split of a single too-long word.
    /// </summary>
    private IEnumerable<string> Split(string word, int maxWidth, int scale)
    {
        // The one-character floor ends the loop, so a single glyph wider than maxWidth is yielded
        // as is. With 6 px glyphs and maxWidth 20, "abcdefgh" splits into "abc", "def" and "gh".
        while (Measure(word, scale) > maxWidth && word.Length > 1)
        {
            // Each pass starts at one character and removes at least one, so the loop always ends.
            int cut = 1;
            while (cut < word.Length && Measure(word[..(cut + 1)], scale) <= maxWidth) cut++;
            yield return word[..cut];
            word = word[cut..];
        }
        yield return word;
    }

    private int Advance(char ch) => _glyphs.TryGetValue(ch, out var glyph) ? glyph.XAdvance : _spaceAdvance;

    private static int ReadInt(string line, string key, int fallback)
    {
        var value = ReadRaw(line, key);
        // Values that don't parse, including quoted ones, fall back just like missing ones.
        return value is not null && int.TryParse(value, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// The raw, unparsed text of a top-level `key=value` pair, skipping
    /// occurrences nested inside a `"quoted value"` — the page path is quoted
    /// and can itself contain `x=…`/`width=…` tokens. Returns
    /// <see langword="null"/> when the key never appears at top level.
    /// </summary>
    private static string? ReadRaw(string line, string key)
    {
        var needle = key + "=";
        int from = 0;
        while (true)
        {
            int hit = line.IndexOf(needle, from, StringComparison.Ordinal);
            if (hit < 0) return null;
            // A hit counts only at the start of a token, so a longer key that ends in the needle's
            // text is not taken for it.
            if (hit == 0 || line[hit - 1] == ' ')
            {
                int start = hit + needle.Length;
                // A quoted value is returned with its quotes. An unterminated quote runs to the
                // end of the line.
                if (start < line.Length && line[start] == '"')
                {
                    int close = line.IndexOf('"', start + 1);
                    return close >= 0 ? line[start..(close + 1)] : line[start..];
                }
                int end = line.IndexOf(' ', start);
                return end >= 0 ? line[start..end] : line[start..];
            }
            // Resume the search past this hit.
            from = hit + needle.Length;
        }
    }

    private readonly record struct Glyph(Rectangle Source, int XOffset, int YOffset, int XAdvance);
}

/// <summary>
/// The <see cref="ITextCanvas"/> for a frame already mid-
/// <see cref="SpriteBatch.Begin"/>: a pure delegate over <see cref="BitmapFont"/>,
/// never opening its own batch or touching a device.
/// </summary>
internal readonly struct BitmapTextCanvas : ITextCanvas
{
    private readonly BitmapFont _font;
    private readonly SpriteBatch _batch;

    public BitmapTextCanvas(BitmapFont font, SpriteBatch batch)
    {
        _font = font;
        _batch = batch;
    }

    public void Text(string text, int x, int y, Color? color = null, int scale = 1)
        => _font.Draw(_batch, text, x, y, color ?? Color.White, scale);

    public void TextClipped(string text, int x, int y, Color color, Rectangle bounds, int scale = 1)
        => _font.DrawClipped(_batch, text, x, y, color, bounds, scale);
}
