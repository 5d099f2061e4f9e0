using Microsoft.Xna.Framework;

namespace ObleFen.Game.WorldSim;

/// <summary>Pure render geometry for monster sprite fallback.</summary>
public static class WorldMobSpriteLayout
{
	/// <summary>
	/// For size 2 the box is x-32, y-32, 64×64, ending one tile below y. For size ≤1 it is 16×20
	/// with its bottom on y.
	/// </summary>
	private const int TileSize = 32;
	private const int PlaceholderWidth = 16;
	private const int PlaceholderHeight = 20;

	/// <summary>Placeholder rectangle standing on the anchor point; larger monsters cover their whole tile footprint.</summary>
	public static Rectangle PlaceholderBounds(int x, int y, int size) =>
		size <= 1
			? new Rectangle(x - PlaceholderWidth / 2, y - PlaceholderHeight, PlaceholderWidth, PlaceholderHeight)
			: new Rectangle(
				x - size * TileSize / 2,
				y - (size - 1) * TileSize,
				size * TileSize,
				size * TileSize);
}
