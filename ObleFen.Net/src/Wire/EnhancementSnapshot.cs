/*
 * Turns the forge's JSON price push into an immutable list of per-slot enhancement quotes. Parse
 * reads the root "items" value, builds one quote per array element, and returns null rather than
 * throwing when the body is malformed, lacks a field, or holds a value of the wrong kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ObleFen.Net.Wire;

// One enhancement quote, the {"t":"enh"} push: the forge's full per-slot price list.
public sealed record EnhancementQuote(int Slot, string Item, string Target, string Failure,
                                      int Chance, int MaterialCount, int Gold, string Ore, string Verdant);

public sealed record EnhancementSnapshot(IReadOnlyList<EnhancementQuote> Items)
{
    public static EnhancementSnapshot? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A missing "items" property or a non-object root throws, and so yields null.
            JsonElement items = doc.RootElement.GetProperty("items");

            // An empty list serializes as an object, not an array.
            if (items.ValueKind == JsonValueKind.Object && !items.EnumerateObject().Any())
            {
                return new EnhancementSnapshot(Array.Empty<EnhancementQuote>());
            }

            var list = new List<EnhancementQuote>();
            // Any other kind here, including a non-empty object, throws InvalidOperationException
            // and yields null.
            foreach (JsonElement item in items.EnumerateArray())
            {
                // JSON null strings become ""; a number such as 2.5 or one beyond int range
                // throws, so one bad quote discards the whole snapshot.
                list.Add(new EnhancementQuote(
                    item.GetProperty("slot").GetInt32(),
                    item.GetProperty("item").GetString() ?? "",
                    item.GetProperty("target").GetString() ?? "",
                    item.GetProperty("failure").GetString() ?? "",
                    item.GetProperty("chance").GetInt32(),
                    item.GetProperty("materialCount").GetInt32(),
                    item.GetProperty("gold").GetInt32(),
                    item.GetProperty("ore").GetString() ?? "",
                    item.GetProperty("verdant").GetString() ?? ""));
            }
            return new EnhancementSnapshot(list);
        }
        catch (Exception e) when (
            e is JsonException or InvalidOperationException
                or KeyNotFoundException or FormatException or OverflowException)
        {
            return null;
        }
    }
}
