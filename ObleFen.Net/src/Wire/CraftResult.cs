using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// The reply body of a successful <c>18-c OK</c> craft — the JSON mirrors the server's
/// <c>Fenvofen.Shared.CraftResult</c>: what your hands made, and the quip the hearer speaks. <see cref="Parse" /> is
/// strict (null on a body without the fields) and never throws.
/// </summary>
public sealed record CraftResult(string Product, string Message)
{
    /// <summary>
    /// A JSON null product or message becomes an empty string, while a missing or non-string field
    /// makes the whole reply null.
    /// </summary>
    public static CraftResult? Parse(string json)
    {
        try
        {
            // The strings are copied out before the document is disposed at the end of the try.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            return new CraftResult(
                root.GetProperty("product").GetString() ?? "",
                root.GetProperty("message").GetString() ?? "");
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }      // not an object, or a non-string field
        catch (KeyNotFoundException) { return null; }           // a missing field must not crash the inbound loop
    }
}
