using System.Globalization;

namespace ObleFen.Net.Session;

/// <summary>
/// One battle-field item as a battle client caches it, parsed from a
/// <see cref="BattleOp.Load"/> setup tuple. Mirrors FSO's battle-local Item
/// (CBattleWindow.h: iSlot/cName/iLocH/iLocV/iAmount/Graph); Graph's identity
/// comes from its SpritesPath:item folder, which after a top-two resolve is the
/// parsed name ("biggun"/"biggun1"...) — spriteKey carries that through to art.
/// The map-scale live surface is <see cref="ObleFen.Net.Wire.MapItem"/>.
/// </summary>
public sealed record BattleFieldItem(int Slot, string Name, int LocH, int LocV, int Amount, string SpriteKey)
{
    /// <summary>
    /// SpriteKey falls back to the item name.
    /// </summary>
    public BattleFieldItem(int slot, string name, int locH, int locV, int amount) : this(slot, name, locH, locV, amount, name)
    {
    }

    /// <summary>
    /// Parses "Name:H:V:Z:Amount" (owner legacy ItemRecord form; "Name:H:V",
    /// Z/Amount default 0). Returns null for an empty tuple (the client ref's idle
    /// skip) or a malformed record (fewer than three colon-joined fields).
    /// </summary>
    public static BattleFieldItem? Parse(int slot, string record)
    {
        var f = record.Split(':');
        // Split keeps empty fields, so "" yields one field and is rejected, as is a record whose
        // name is empty.
        if (f.Length < 3 || f[0].Length == 0)
        {
            return null;
        }

        // 6-field tuples carry the item's own map slot (guaranteed-unique after a
        // per-placement rename); 5-field ones fall back to the positional slot.
        return new BattleFieldItem(
            f.Length > 5 && int.TryParse(f[5], out int mapSlot) ? mapSlot : slot,
            f[0],
            Int(f, 1),
            Int(f, 2),
            Int(f, 4),
            f.Length > 6 ? f[6] : f[0]);
    }

    /// <summary>
    /// A missing index or text that isn't a plain signed integer yields 0; field 3 (Z) is never
    /// read. For example, "gun:10:20" gives LocH 10, LocV 20, Amount 0.
    /// </summary>
    private static int Int(string[] f, int i) =>
        i < f.Length && int.TryParse(f[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value) ? value : 0;
}
