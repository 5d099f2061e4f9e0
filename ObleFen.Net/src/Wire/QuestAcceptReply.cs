// Reply JSON for a quest accept.

using System.Text.Json;

namespace ObleFen.Net.Wire;

public sealed record QuestAcceptReply(bool Ok, string Quest, string Reason)
{
    public static QuestAcceptReply? Parse(string json)
    {
        // Blank or null input is rejected here, so it never reaches JsonDocument.Parse.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Only a literal true or false is accepted, so "ok":1 or "ok":"true" gives null; quest
            // and reason are optional and become "" when they are missing or not strings.
            if (r.ValueKind != JsonValueKind.Object ||
                !r.TryGetProperty("ok", out var okEl) ||
                okEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return null;
            return new(
                okEl.ValueKind == JsonValueKind.True,
                QuestJsonFields.ReadString(r, "quest"),
                QuestJsonFields.ReadString(r, "reason"));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
