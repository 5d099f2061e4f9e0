namespace ObleFen.Assets.Pak;

/// <summary>Packs sprites into one or more atlas pages by simple shelf packing: tallest first, into rows, opening new rows / pages on overflow.</summary>
/// <remarks>Deliberately simple and fully deterministic. It isn't a maximal-rectangles packer, so pages aren't dense.</remarks>
public static class ShelfPacker
{
	/// <summary>Assign every sprite a page and a rectangle on it. <paramref name="pageSize"/> is the square page edge; <paramref name="gutter"/> is spacing between cels.</summary>
	public static IReadOnlyList<SpritePlacement> Pack(IEnumerable<SpriteToPack> sprites, int pageSize, int gutter = 1)
	{
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(pageSize, 0);
		ArgumentOutOfRangeException.ThrowIfNegative(gutter);

		// The ordinal tie-break on Key puts equal-height sprites in the same order every run,
		// whatever the culture.
		List<SpriteToPack> queue = [.. sprites.OrderByDescending(s => s.Height).ThenBy(s => s.Key, StringComparer.Ordinal)];
		List<SpritePlacement> placements = new(queue.Count);

		int page = 0, x = 0, y = 0, shelfHeight = 0;
		foreach (SpriteToPack s in queue)
		{
			if (s.Width > pageSize || s.Height > pageSize)
				throw new ArgumentException($"Sprite '{s.Key}' ({s.Width}x{s.Height}) exceeds the page size {pageSize}.", nameof(sprites));

			// The row check comes first, so a sprite that wraps to a new row is then tested
			// against the page height. The gutter only separates cels and never pads page edges.
			if (x + s.Width > pageSize) { x = 0; y += shelfHeight + gutter; shelfHeight = 0; }
			if (y + s.Height > pageSize) { page++; x = 0; y = 0; shelfHeight = 0; }

			placements.Add(new SpritePlacement(s.Key, page, x, y, s.Width, s.Height));
			x += s.Width + gutter;
			shelfHeight = Math.Max(shelfHeight, s.Height);
		}
		return placements;
	}
}

/// <summary>Where a sprite landed: the page it was packed into and its rectangle there.</summary>
public sealed record SpritePlacement(string Key, int Page, int X, int Y, int Width, int Height);
