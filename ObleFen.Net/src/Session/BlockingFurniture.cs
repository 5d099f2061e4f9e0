namespace ObleFen.Net.Session;

/// <summary>Furniture asset keys that make their tile blocking.</summary>
public static class BlockingFurniture
{
    /// <summary>
    /// Matching is exact and case-sensitive; unlisted keys never block.
    /// </summary>
    public static bool IsBlocking(string assetKey)
        => assetKey is
            "Table" or "Lamp1" or "Lamp2" or "Anvil" or "Table1" or "Vinour" or
            "Sewing Machine" or "KeyDuplicator" or "Campfire" or "Mailbox";
}
