/*
 * Turns the MapNPCs blob into MapNpc records by splitting it into entries on '|' and each entry
 * into fields on ':'. Sprite, x and y are required, while name, display name and services are
 * optional.
 */
using System.Globalization;

namespace ObleFen.Net.Wire;

/// <summary>A live NPC (slot 1-based).</summary>
public sealed record MapNpc(int Slot, string Sprite, int X, int Y, string Name, string DisplayName, IReadOnlyList<string> Services);

/// <summary>
/// Parser for the MapNPCs wire blob: NPCs separated by '|', fields by ':' -
/// sprite:x:y:name:displayName:comma-separated services. Slots are
/// 1-based positional.
/// </summary>
public static class MapNpcsBlob
{
    public static IReadOnlyList<MapNpc> Parse(string blob)
    {
        List<MapNpc> result = [];
        string[] entries = (blob ?? "").Split('|');
        // The slot comes from the raw entry index, so skipped entries still use up a number:
        // "a:1:2||b:3:4" gives slots 1 and 3.
        for (int id = 0; id < entries.Length; id++)
        {
            if (entries[id].Length == 0)
            {
                continue;
            }
            string[] parts = entries[id].Split(':');
            // Entries with fewer than three fields or an empty sprite are dropped.
            if (parts.Length < 3 || parts[0].Length == 0)
            {
                continue;
            }
            string name = parts.Length > 3 ? parts[3] : "";
            string displayName = parts.Length > 4 ? parts[4] : "";
            // " shop, ,bank" yields ["shop", "bank"].
            string[] services = parts.Length > 5
                ? parts[5].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : [];
            result.Add(new MapNpc(id + 1, parts[0], ParseInt(parts[1]), ParseInt(parts[2]), name, displayName, services));
        }
        return result;
    }

    /// <summary>
    /// Text that is not a plain signed integer, including text with surrounding spaces, becomes 0.
    /// </summary>
    private static int ParseInt(string value) =>
        int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n) ? n : 0;
}
