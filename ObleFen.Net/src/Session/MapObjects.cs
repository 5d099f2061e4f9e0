using System;
using System.Collections.Generic;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>The room's lootable objects: the server's supplied live set, kept
/// current by sManageItem placements and removals.</summary>
public sealed class MapObjects
{
    private readonly List<MapItem> _items = [];

    public IReadOnlyList<MapItem> Items => _items;

    /// <summary>Replaces the set when the server sends its room's objects.</summary>
    public void Reset(IEnumerable<MapItem> seed)
    {
        // Cleared first so objects missing from the new seed disappear.
        _items.Clear();
        _items.AddRange(seed);
    }

    /// <summary>Folds a sManageItem placement ("name:x:y:slot") into the set; at
    /// most one object rests on each slot.</summary>
    public void ApplyPlacement(string content)
    {
        var parts = content.Split(':');
        // Content with fewer than four fields or non-integer numbers is ignored; fields past the
        // fourth are ignored.
        if (parts.Length >= 4 && int.TryParse(parts[1], out var x) &&
            int.TryParse(parts[2], out var y) && int.TryParse(parts[3], out var slot))
        {
            // "gem:3:4:7" replaces whatever rested on slot 7, keeping one object per slot.
            _items.RemoveAll(item => item.Slot == slot);
            _items.Add(new MapItem(parts[0], x, y, slot));
        }
    }
}
