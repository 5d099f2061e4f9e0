using Microsoft.Xna.Framework;

namespace ObleFen.Game.WorldSim;

/// <summary>
/// A 22-world-tick slide between two tile centres.
/// </summary>
/// <param name="FromX">Source X tile.</param>
/// <param name="FromY">Source Y tile.</param>
/// <param name="ToX">Destination X tile.</param>
/// <param name="ToY">Destination Y tile.</param>
/// <param name="Tick">World tick where the slide began.</param>
public record struct Walk(int FromX, int FromY, int ToX, int ToY, int Tick = 0)
{
	/// <summary>Slide duration in world ticks.</summary>
	public const int Ticks = 22;
}
