using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

/// <summary>
/// Parse the server's currency payload
/// (<c>{"cash":N,"gold":N}</c>) into <see cref="CurrencyAmounts"/>.
/// </summary>
public static class CurrencyPayload
{
    private sealed record CurrencyDto
    {
        [JsonPropertyName("cash")]
        public int Cash { get; init; }

        [JsonPropertyName("gold")]
        public int Gold { get; init; }
    }

    /// <summary>
    /// Case-insensitive matching also binds "Cash" or "GOLD".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Parse the payload; null if missing or malformed.</summary>
    public static CurrencyAmounts? Parse(string? json)
    {
        // A null string would make Deserialize throw ArgumentNullException, which the catch below
        // does not handle.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            // A missing field leaves its amount at 0; the literal JSON null yields a null DTO.
            var dto = JsonSerializer.Deserialize<CurrencyDto>(json, Options);
            return dto is null ? null : new CurrencyAmounts(dto.Cash, dto.Gold);
        }
        catch (JsonException)
        {
            // A malformed payload is ignored.
            return null;
        }
    }
}
