using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// The <c>!Fenvofen::BATTLE:...</c> packet's opaque JSON body: the shared zone's battle stand-ins.
/// </summary>
public sealed record BattlePresenceSnapshot(
    string Map,
    IReadOnlyList<string> Players,
    IReadOnlyList<WorldBattleMarker> Markers)
{
    /// <summary>
    /// Case-insensitive binding lets lowercase or camel-case JSON keys fill the record's members.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new() { PropertyNameCaseInsensitive = true };

    public static BattlePresenceSnapshot? Parse(string content)
    {
        try
        {
            // JSON that omits a list leaves it null, so a missing list or an empty map is treated
            // as malformed, like a parse failure.
            return JsonSerializer.Deserialize<BattlePresenceSnapshot>(content, _options) is { Map.Length: > 0 } snapshot
                   && snapshot.Players is not null
                   && snapshot.Markers is not null
                   ? snapshot
                   : null;
        }
        catch (JsonException) // Hostile input: a malformed packet must never take down the receive loop.
        {
            return null;
        }
    }
}
