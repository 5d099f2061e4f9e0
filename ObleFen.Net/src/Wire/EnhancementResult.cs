/*
 * Reads an enhancement reply's accepted, success and message fields into an EnhancementResult,
 * returning null instead of throwing when the JSON or its shape is wrong.
 */
using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// One item-enhancement result.
/// </summary>
public sealed record EnhancementResult(bool Accepted, bool Success, string Message)
{
    /// <summary>Parse; null on malformed JSON or missing fields.</summary>
    public static EnhancementResult? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A JSON null message becomes an empty string; a non-object root or wrong value kind
            // throws InvalidOperationException, and a missing field throws KeyNotFoundException.
            return new EnhancementResult(
                root.GetProperty("accepted").GetBoolean(),
                root.GetProperty("success").GetBoolean(),
                root.GetProperty("message").GetString() ?? "");
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (KeyNotFoundException) { return null; }
    }
}
