namespace ObleFen.Net.Wire;

/// <summary>
///     A decorative tile drawn over the map at a grid cell, on a layer.
/// </summary>
public sealed record SceneTile(string Tile, int Col, int Row, int Layer);
