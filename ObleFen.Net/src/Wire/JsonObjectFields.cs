/*
 * Copies a JSON object's properties into a dictionary that uses the caller's key comparer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ObleFen.Net.Wire;

internal static class JsonObjectFields
{
    public static Dictionary<string, JsonElement> Read(JsonElement value, StringComparer comparer)
    {
        var fields = new Dictionary<string, JsonElement>(comparer);
        foreach (var property in value.EnumerateObject())
        {
            // For duplicate names, including case variants under a case-insensitive comparer, the
            // last value is kept.
            fields[property.Name] = property.Value;
        }

        return fields;
    }
}
