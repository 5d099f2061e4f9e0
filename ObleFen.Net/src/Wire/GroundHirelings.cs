using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObleFen.Net.Wire;

// One hireling standing unclaimed on the ground, kept as the server sends it. Slot is
// this one's position in the blob (1..n); claiming takes it by that slot.
public sealed record GroundHireling(string Class, int X, int Y, int Hp, int HpMax, int Slot);

// The ground blob's parse, pure and so testable apart from the event that carries it: a
// pipe-separated list of class:x:y:hp:hpmax.
public static class GroundHirelingsBlob
{
    public static IReadOnlyList<GroundHireling> Parse(string blob)
    {
        var hirelings = new List<GroundHireling>();
        string[] parts = (blob ?? "").Split('|');
        // The slot comes from the index, so skipped segments still count. In
        // "a:1:2:3:4||b:5:6:7:8", b gets slot 3.
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0)
            {
                continue;
            }
            string[] f = parts[i].Split(':');
            // Fields past the fifth are ignored. An entry with no class name is skipped.
            if (f.Length < 5 || f[0].Length == 0)
            {
                continue;
            }
            hirelings.Add(new GroundHireling(f[0], ParseInt(f[1]), ParseInt(f[2]),
                                             ParseInt(f[3]), ParseInt(f[4]), i + 1));
        }
        return hirelings;
    }

    /// <summary>
    /// An unreadable number becomes 0 and keeps the entry rather than dropping it.
    /// </summary>
    private static int ParseInt(string value) =>
        int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int v) ? v : 0;
}
