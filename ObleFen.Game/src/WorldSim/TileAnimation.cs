using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObleFen.Game.WorldSim;

/// <summary>Derives per-tile looping animations from numbered sprite frames.</summary>
/// <remarks>
/// A tile named in the frame-time table animates when the sprite keys hold its
/// -1 frame and at least one -2 sibling, optionally followed by a slice suffix.
/// </remarks>
public sealed class TileAnimation
{
	/// <summary>
	/// Keyed by the full -1 frame key, slice suffix included; Ticks is the per-frame duration in
	/// TimeSpan ticks.
	/// </summary>
	private readonly Dictionary<string, (string[] Keys, long Ticks)> _sequences =
		new(StringComparer.Ordinal);

	/// <param name="frameMilliseconds">Per-tile frame time in milliseconds.</param>
	public TileAnimation(IEnumerable<string> spriteKeys,
		IReadOnlyDictionary<string, int> frameMilliseconds)
	{
		var keys = new HashSet<string>(spriteKeys, StringComparer.Ordinal);
		foreach (var (tile, milliseconds) in frameMilliseconds)
		{
			// A zero frame time would make Frame divide by zero, so it is rejected here at
			// construction.
			ArgumentOutOfRangeException.ThrowIfNegativeOrZero(milliseconds);
			string first = $"{tile}-1";
			foreach (string key in keys.Where(key => key.StartsWith(first, StringComparison.Ordinal)))
			{
				string suffix = key[first.Length..];
				// The prefix also matches "tile-10" or "tile-1x". Their suffixes "0" and "x" are
				// not slices, so they are skipped.
				if (suffix.Length > 0 && !IsSlice(suffix)) continue;
				var frames = new List<string> { key };
				int frame = 2;
				// Frames count up from 2 with the same suffix; the first missing number ends the
				// sequence.
				while (keys.Contains($"{tile}-{frame}{suffix}"))
				{ frames.Add($"{tile}-{frame}{suffix}"); frame++; }
				// A lone -1 frame is not registered, so Frame returns it unchanged.
				if (frames.Count > 1)
					_sequences.Add(key,
						(frames.ToArray(), milliseconds * TimeSpan.TicksPerMillisecond));
			}
		}
	}

	/// <summary>The current key for a possibly animatable atlas key.</summary>
	public string Frame(string key, TimeSpan elapsed) =>
		_sequences.TryGetValue(key, out var sequence)
			? sequence.Keys[(int)((elapsed.Ticks / sequence.Ticks) % sequence.Keys.Length)]
			: key;

	/// <summary>All frame keys that pre-warming should resolve.</summary>
	public IReadOnlyList<string> WarmKeys(string key) =>
		_sequences.TryGetValue(key, out var sequence) ? sequence.Keys : [key];

	/// <summary>Only slice suffixes: '-', digits, '-', digits.</summary>
	private static bool IsSlice(string suffix)
	{
		// "-3-4" splits into "", "3", "4".
		string[] parts = suffix.Split('-');
		return parts.Length == 3 && parts[0].Length == 0 && parts[1].Length > 0 &&
			parts[1].All(char.IsAsciiDigit) && parts[2].Length > 0 &&
			parts[2].All(char.IsAsciiDigit);
	}
}
