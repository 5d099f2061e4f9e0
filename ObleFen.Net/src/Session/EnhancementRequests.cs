namespace ObleFen.Net.Session;

/// Wire verbs for the Enhancement service client. Pure — no session state.
public static class EnhancementRequests
{
    public static OutgoingMessage Refresh() => new("skills/enhancement", "system.script", "X");
    /// <summary>
    /// Sends slot and item, then two fixed zero fields.
    /// </summary>
    public static OutgoingMessage Submit(ObleFen.Net.Wire.EnhancementQuote quote)
        => new("skills/enhance", "system.script", $"{quote.Slot}|{quote.Item}|0|0");
}
