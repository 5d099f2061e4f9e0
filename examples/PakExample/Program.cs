// Packs a loose pak tree (manifest.json, atlas_N.png and the files the manifest names) into
// <outDir>/game.pak and <outDir>/dist/, reads the pak back and prints where ShelfPacker places the
// manifest's sprites on <pageSize> pages. Arguments: <tree> <outDir> <pageSize>.
using System.Globalization;
using ObleFen.Assets.Pak;

var (tree, outDir, pageSize) = (args[0], args[1], int.Parse(args[2], CultureInfo.InvariantCulture));
try
{
    var manifest = PakManifest.FromJson(File.ReadAllText(Path.Combine(tree, PakEntries.Manifest)));
    // Only files that exist are read, so PakContent itself reports one the manifest names but the tree lacks.
    Dictionary<string, byte[]> Read(IEnumerable<(string Key, string File)> files) =>
        files.Where(f => File.Exists(Path.Combine(tree, f.File)))
            .ToDictionary(f => f.Key, f => File.ReadAllBytes(Path.Combine(tree, f.File)), StringComparer.Ordinal);
    var pages = Enumerable.Range(0, manifest.AtlasPages).Select(i => Path.Combine(tree, PakEntries.AtlasPage(i)))
        .Where(File.Exists).Select(File.ReadAllBytes).ToList();
    var content = new PakContent(manifest, pages,
        Read(manifest.Sounds.Select(s => (s.Key, s.Value.File))), Read(manifest.Data.Select(d => (d.Key, d.Value.File))));

    Directory.CreateDirectory(outDir);
    var pak = Path.Combine(outDir, PakEntries.PakFileName);
    PakWriter.Write(pak, content);
    DistWriter.Write(Path.Combine(outDir, "dist"), content);
    Console.WriteLine($"wrote {pak} and {Path.Combine(outDir, "dist")}");

    using (var reader = PakReader.Open(pak))
    {
        for (var i = 0; i < reader.Manifest.AtlasPages; i++)
            Console.WriteLine($"  {PakEntries.AtlasPage(i)}: {reader.ReadAtlasPage(i).Length} bytes");
        foreach (var key in reader.Manifest.Sounds.Keys)
            Console.WriteLine($"  sound {key}: {reader.ReadSound(key).Length} bytes");
        foreach (var key in reader.Manifest.Data.Keys)
            Console.WriteLine($"  data {key}: {reader.ReadData(key).Length} bytes");
        Console.WriteLine($"  sprites: {string.Join(", ", reader.Manifest.Sprites.Keys)}");
    }

    Console.WriteLine($"shelf packing on {pageSize}x{pageSize} pages:");
    foreach (var p in ShelfPacker.Pack(manifest.Sprites.Select(s => new SpriteToPack(s.Key, s.Value.W, s.Value.H)), pageSize))
        Console.WriteLine($"  {p.Key}: page {p.Page} at {p.X},{p.Y} ({p.Width}x{p.Height})");
    return 0;
}
catch (ArgumentException e)
{
    // PakContent's and ShelfPacker's checks: a tree that disagrees with its manifest, a sprite larger than a page.
    Console.Error.WriteLine(e.Message);
    return 1;
}
