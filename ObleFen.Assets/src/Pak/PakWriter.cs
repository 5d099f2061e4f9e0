using System.IO.Compression;

namespace ObleFen.Assets.Pak;

/// <summary>Writes a prepared <c>game.pak</c> zip archive, one entry per emitted member.</summary>
public static class PakWriter
{
	/// <summary>Write <paramref name="content"/> to <paramref name="pakPath"/> (overwriting).</summary>
	public static void Write(string pakPath, PakContent content)
	{
		// This is checked before File.Create, so null content leaves any existing file at pakPath
		// untouched.
		ArgumentNullException.ThrowIfNull(content);

		using FileStream file = File.Create(pakPath);
		using ZipArchive zip = new(file, ZipArchiveMode.Create);
		// Each callback adds one entry, in call order.
		content.EmitAll((name, bytes) =>
		{
			using Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
			s.Write(bytes);
		});
	}
}
