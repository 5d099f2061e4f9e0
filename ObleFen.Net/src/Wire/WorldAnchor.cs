namespace ObleFen.Net.Wire;

// Converts a pixel position into 32px tile coordinates, with x offset by 16px.
public static class WorldAnchor
{
    /// <summary>
    /// Floor, not truncation, keeps negative pixels on the right tile. x=0 gives tile -1 and x=48
    /// gives tile 1.
    /// </summary>
    public static (int Tx, int Ty) TileOf(int x, int y)
        => (
            (int)Math.Floor((x - 16d) / 32.0),
            (int)Math.Floor(y / 32.0));
}
