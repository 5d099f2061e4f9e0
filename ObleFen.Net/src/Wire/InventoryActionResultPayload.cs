/*
 * Turns a JSON reply to an inventory action into an InventoryActionResult, returning null instead
 * of throwing when the text is empty, malformed or missing any field.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

public static class InventoryActionResultPayload
{
    public const string SplitAction = "items/split";
    public const string BagFitAction = "bank/bagFit";
    public const string BagUnfitAction = "bank/bagUnfit";

    public static InventoryActionResult? Parse(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        ResultDto? result;
        try
        {
            result = JsonSerializer.Deserialize<ResultDto>(json);
        }
        catch (JsonException)
        {
            return null;
        }

        // All four fields are required; a reply without "ok", for example, is rejected rather than
        // read as false.
        if (result?.Action is null
            || result.Container is null
            || result.Ok is null
            || result.Message is null)
        {
            return null;
        }
        return new InventoryActionResult(
            result.Action,
            result.Container,
            result.Ok.Value,
            result.Message);
    }

    /// <summary>
    /// Nullable properties let an absent JSON field be told apart from a default value such as
    /// false or an empty string.
    /// </summary>
    private sealed record ResultDto
    {
        [JsonPropertyName("action")]
        public string? Action { get; init; }

        [JsonPropertyName("container")]
        public string? Container { get; init; }

        [JsonPropertyName("ok")]
        public bool? Ok { get; init; }

        [JsonPropertyName("message")]
        public string? Message { get; init; }
    }
}
