namespace ObleFen.Net.Session;

/// <summary>One chat message: a palette colour, the text, the whisper partner whose name the
/// panel highlights, and an optional 0xRRGGBB colour that overrides the palette. A class, so each
/// line is its own cache key.</summary>
public sealed class ChatLine(int color, string text, string? sender = null, int? rgb = null)
{
    public int Color { get; } = color;
    public string Text { get; } = text;
    public string? Sender { get; } = sender;
    public int? Rgb { get; } = rgb;
}
