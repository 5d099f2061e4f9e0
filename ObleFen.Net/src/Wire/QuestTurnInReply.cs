using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>The outcome of a quest-giver's <c>.complete</c> action.</summary>
/// <param name="Ok">True when the hand-in succeeded (the <c>npc_busy</c> partial success included).</param>
/// <param name="Quest">The quest's name.</param>
/// <param name="Reason">A machine-readable cause: <c>not_ready</c>, <c>not_active</c>,
/// <c>reward_choice_required</c>, <c>invalid_reward_choice</c>, …</param>
/// <param name="Message">The server's full human-readable sentence.</param>
public sealed record QuestTurnInReply(bool Ok, string Quest, string Reason, string Message)
{
    /// <summary>Parses the verb response line; null when it is not an object carrying <c>ok</c>.</summary>
    /// <param name="json">The line's content.</param>
    /// <returns>The reply, or null.</returns>
    public static QuestTurnInReply? Parse(string? json)
    {
        // Blank input is treated as "not a reply" without attempting a parse.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // "ok" must be a JSON boolean. A missing "ok" or a string "true" gives null, which
            // lets callers tell a hand-in reply apart from other lines.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var ok)
                || ok.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return null;
            }

            return new QuestTurnInReply(
                ok.ValueKind == JsonValueKind.True,
                QuestJsonFields.ReadString(root, "quest"),
                QuestJsonFields.ReadString(root, "reason"),
                QuestJsonFields.ReadString(root, "message"));
        }
        catch (JsonException)
        {
            // Malformed JSON also gives null rather than throwing.
            return null;
        }
    }
}
