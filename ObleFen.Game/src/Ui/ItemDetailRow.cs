namespace ObleFen.Game.Ui;

/// <summary>One line of an item's details: an optional label and its value.</summary>
internal sealed record ItemDetailRow(string Label, string Value, bool IsField = false, bool Gain = false)
{
    /// <summary>
    /// An empty label yields the bare value; ("Weight", "3") yields "Weight: 3".
    /// </summary>
    public string Text => Label.Length != 0 ? Label + ": " + Value : Value;
}
