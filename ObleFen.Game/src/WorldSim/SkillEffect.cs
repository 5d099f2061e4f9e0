using MonoGame.Framework.Utilities;

namespace ObleFen.Game.WorldSim;

/// <summary>A skill effect layer positioned on a tile.</summary>
/// <param name="Prefix">Animation key prefix.</param>
/// <param name="Frames">Total frames, including the opening frame.</param>
/// <param name="Tick">World tick where playback starts.</param>
public record struct SkillEffect(string Prefix, int Frames, int Tick);
