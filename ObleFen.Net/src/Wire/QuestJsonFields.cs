/*
 * Reads optional fields off a JSON object leniently, giving "" for a string or null for an integer
 * when the property is missing or of the wrong kind.
 */
using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>Readers shared between wire-shape parsers.</summary>
internal static class QuestJsonFields
{
    internal static string ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return "";
        return el.GetString() ?? "";
    }

    internal static int? ReadInt32(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number)
            return null;
        // A number such as 2.5 or 3000000000 fails TryGetInt32 and gives null, not a truncated
        // value.
        return el.TryGetInt32(out int value) ? value : null;
    }
}
