namespace ObleFen.Game.Scenes;

/// <summary>Draws sprites back to front by depth, then the world overlays, then the badges.</summary>
public static class BattleArenaDrawPass
{
    public static void Draw(List<(int Depth, Action Draw)> sprites, Action drawWorldOverlays, Action drawBadges)
    {
        // This sorts the caller's list in place. List.Sort is unstable, so sprites at equal depth
        // have no set order.
        sprites.Sort((left, right) => left.Depth.CompareTo(right.Depth));
        foreach (var entry in sprites) entry.Draw();
        drawWorldOverlays();
        drawBadges();
    }
}
