namespace ObleFen.Net.Session;

/// <summary>One attributed line of dialogue awaiting display.</summary>
public sealed record SpeechLine(string Name, string Text, string SpriteKey, string HeadKey, bool IsSelf)
{
    /// <summary>True when the sender has no world body (signs, system frames) — the dialogue shows no portrait.</summary>
    public bool IsSign { get; init; }
}
