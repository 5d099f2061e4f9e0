using System.Text.Json;

namespace ObleFen.Net.Wire;

// A guild vault listing (the {"t":"gvault"} body): the shared item store plus whose bank it is
// and whether this character is an officer.
public sealed record GuildVaultView(VaultGrid Grid, string Guild, bool Officer);

public static class GuildVaultPayload
{
    // Null for every body that is not a readable guild vault object (a JSON body with the
    // wrong kinds is rejected).
    public static GuildVaultView? Parse(string json)
    {
        // Null or empty returns null before parsing.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // The guild name must be a non-empty string; the grid is read only after this passes.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("guild", out JsonElement guild)
                || guild.ValueKind != JsonValueKind.String
                || string.IsNullOrEmpty(guild.GetString()))
            {
                return null;
            }
            // Only a literal JSON true grants officer. A missing key, "true" or 1 all mean not an
            // officer.
            return new GuildVaultView(
                VaultPayload.Read(root),
                guild.GetString()!,
                root.TryGetProperty("officer", out JsonElement officer)
                && officer.ValueKind == JsonValueKind.True);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
