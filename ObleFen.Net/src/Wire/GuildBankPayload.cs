using System;
using System.Text.Json;

namespace ObleFen.Net.Wire;

// One guild bank balance, the {"t":"guildbank"} push: {"guild":"Ironclad","gold":42000}.
public sealed record GuildBankBalance(string Guild, int Gold);

// The guildbank payload's parse, pure so it can be tested on its own.
// Shape-checked rather than lenient: a body with the wrong kinds (or empty guild name) is
// rejected rather than handed to the UI as zero gold.
public static class GuildBankPayload
{
    public static GuildBankBalance? Parse(string json)
    {
        // Null or empty is rejected before parsing, so it never reaches JsonDocument.Parse.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // The kind checks run before any getter, so only JsonException can escape. TryGetInt32
            // rejects fractions like 42000.5 and values outside the int range.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("guild", out JsonElement guild)
                || guild.ValueKind != JsonValueKind.String
                || string.IsNullOrEmpty(guild.GetString())
                || !root.TryGetProperty("gold", out JsonElement gold)
                || gold.ValueKind != JsonValueKind.Number
                || !gold.TryGetInt32(out int g))
            {
                return null;
            }
            return new GuildBankBalance(guild.GetString()!, g);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
