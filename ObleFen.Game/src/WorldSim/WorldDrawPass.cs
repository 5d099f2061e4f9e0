using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.WorldSim;

/// <summary>Sort-and-execute painter's pass for the world viewport's draw list.</summary>
public static class WorldDrawPass
{
	public static void Draw(List<(int Depth, Action Draw)> drawables)
	{
		// Lower depths paint first. List.Sort is unstable, so equal depths have no fixed order.
		drawables.Sort((a, b) => a.Depth.CompareTo(b.Depth));
		foreach (var item in drawables) item.Draw();
	}
}
