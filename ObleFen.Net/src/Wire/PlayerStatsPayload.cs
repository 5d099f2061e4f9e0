// The running player's kill standing, as sent by the server.

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>The running player's standing kills. Wire shape:
/// `{"mob_kills":N,"by_mob":[{"mob":…,"kills":N}]}` (`by_mob` may be `{}` when
/// empty). Null from <see cref="Parse"/> when malformed.</summary>
public sealed record PlayerStatsPayload(long MobKills, IReadOnlyList<MobKillCount> ByMob)
{
    /// <summary>
    /// Returns null unless the root is an object, mob_kills is a non-negative integer that fits in
    /// a long, and by_mob is present; mob_kills is not checked against the sum of the by_mob
    /// counts.
    /// </summary>
    public static PlayerStatsPayload? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // For example, "mob_kills":3.5 fails TryGetInt64 and "mob_kills":-1 fails the range
            // check, so both give null.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("mob_kills", out var kills)
                || kills.ValueKind != JsonValueKind.Number || !kills.TryGetInt64(out long mobKills) || mobKills < 0
                || !root.TryGetProperty("by_mob", out var byMobEl))
                return null;
            var list = new List<MobKillCount>();
            if (byMobEl.ValueKind == JsonValueKind.Array)
            {
                // Each entry needs a non-blank string mob and a non-negative integer kills, and
                // extra properties are ignored; a single bad entry rejects the whole payload
                // rather than being skipped, and repeated mob names stay as separate entries.
                foreach (var e in byMobEl.EnumerateArray())
                    if (e.ValueKind != JsonValueKind.Object ||
                        !e.TryGetProperty("mob", out var mobEl) || mobEl.ValueKind != JsonValueKind.String ||
                        string.IsNullOrWhiteSpace(mobEl.GetString()) ||
                        !e.TryGetProperty("kills", out var killsEl) ||
                        killsEl.ValueKind != JsonValueKind.Number || !killsEl.TryGetInt64(out long entryKills) || entryKills < 0)
                        return null;
                    else
                        list.Add(new MobKillCount(mobEl.GetString()!, entryKills));
            }
            else if (byMobEl.ValueKind != JsonValueKind.Object || byMobEl.EnumerateObject().Any())
            {
                // Reached when by_mob is neither an array nor the empty object, e.g. {"rat":2}, a
                // string or null.
                return null;
            }
            // Orders by kills descending, then by ordinal mob name, so wire order never matters:
            // [rat 2, bat 5, ant 2] becomes bat 5, ant 2, rat 2.
            list.Sort((a, b) =>
            {
                int c = b.Kills.CompareTo(a.Kills);  // most-killed first
                return c != 0 ? c : string.CompareOrdinal(a.Mob, b.Mob);  // then mob name
            });
            return new PlayerStatsPayload(mobKills, list.AsReadOnly());
        }
        catch (JsonException)
        {
            // Text that is not valid JSON is reported the same way as a wrong shape.
            return null;
        }
    }

    /// <summary>
    /// Zero kills and no entries, one shared instance.
    /// </summary>
    public static PlayerStatsPayload Empty { get; } = new(0, System.Array.Empty<MobKillCount>());
}
