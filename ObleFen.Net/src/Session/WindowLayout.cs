/*
 * Reads stored window positions from JSON, keeps only windows whose sizes are known, and clamps
 * each position so the whole window stays on the given screen. Serialize writes the same
 * name-to-x/y shape that Parse reads back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ObleFen.Net.Session;

public sealed record WindowPos (int X, int Y);

/// <summary>
/// Clamp + validate stored per-window positions. Screen size is an argument,
/// not a global, so every input (including screen size the storage could not
/// have known) is accounted for.
/// </summary>
public static class WindowLayout
{
	public static IReadOnlyDictionary<string, WindowPos> Parse (
		string? json,
		IReadOnlyDictionary<string, (int W, int H)> known,
		int screenW, int screenH)
	{
		var result = new Dictionary<string, WindowPos> ();
		if (string.IsNullOrWhiteSpace (json))
			return result;
		try
		{
			using var doc = JsonDocument.Parse (json);
			if (doc.RootElement.ValueKind != JsonValueKind.Object)
				return result;
			foreach (var prop in doc.RootElement.EnumerateObject ())
			{
				// Unknown window names and entries without integer x and y are skipped one at a
				// time, without failing the others.
				if (!known.TryGetValue (prop.Name, out var size))
					continue;
				if (prop.Value.ValueKind != JsonValueKind.Object)
					continue;
				if (!prop.Value.TryGetProperty ("x", out var xEl) || xEl.ValueKind != JsonValueKind.Number)
					continue;
				if (!prop.Value.TryGetProperty ("y", out var yEl) || yEl.ValueKind != JsonValueKind.Number)
					continue;
				// Fractional values such as 1.5, or numbers outside the int range, fail here and
				// skip the entry.
				if (!xEl.TryGetInt32 (out int x) || !yEl.TryGetInt32 (out int y))
					continue;
				result[prop.Name] = Clamp (new WindowPos (x, y), size.W, size.H, screenW, screenH);
			}
		}
		catch (JsonException)
		{
			// Malformed JSON drops any entries already read and returns an empty layout.
			return new Dictionary<string, WindowPos> ();
		}
		return result;
	}

	public static WindowPos Clamp (WindowPos pos, int w, int h, int screenW, int screenH)
	{
		// With a screen 800 wide and a window 300 wide, maxX is 500, so x = 650 becomes 500; a
		// window wider than the screen gets maxX 0 and sits at the left edge.
		int maxX = Math.Max (0, screenW - w);
		int maxY = Math.Max (0, screenH - h);
		return new WindowPos (Math.Clamp (pos.X, 0, maxX), Math.Clamp (pos.Y, 0, maxY));
	}

	/// <summary>Compact serialization of the stored window positions.</summary>
	public static string Serialize (IReadOnlyDictionary<string, WindowPos> layout)
	{
		// Positions are written without clamping, in the shape {"name":{"x":..,"y":..}} that Parse
		// expects.
		var ordered = new Dictionary<string, Dictionary<string, int>> ();
		foreach (var (key, pos) in layout)
		{
			ordered[key] = new Dictionary<string, int>
			{
				["x"] = pos.X,
				["y"] = pos.Y
			};
		}
		return JsonSerializer.Serialize (ordered);
	}
}
