namespace ObleFen.Game.Ui;

/// <summary>
/// Clipboard access for the client's text fields, so text can be pasted into them.
/// </summary>
public interface ITextClipboard
{
    /// <summary>
    /// Null means no text is available, and callers must handle it.
    /// </summary>
    string? GetText();
}
