/*
 * Checks that PakContent survives both writers: PakWriter's single file read back through
 * PakReader, and DistWriter's loose folder tree. Every test gets its own Guid-named temp folder,
 * made in the field initializer and removed with its contents in Dispose. Content() builds one
 * atlas page, one sprite and one data entry whose key matches the manifest. The last test shows
 * that the PakContent constructor throws when the page count, or the sound or data names, differ
 * from the bytes passed in.
 */
using System.Text;
using ObleFen.Assets.Pak;
using Xunit;

namespace ObleFen.Tests.Assets;

public sealed class PakTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    private static readonly byte[] Page = [1, 2, 3];
    private static readonly byte[] Font = Encoding.UTF8.GetBytes("info face=ui");
    private static readonly PakSprite Sprite = new(0, 2, 3, 4, 5, 1, 1, Left: 1, Right: 1, Top: 2, Bottom: 2) { ContentBounds = new(0, 1, 4, 3) };

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static PakContent Content()
    {
        var manifest = new PakManifest { AtlasPages = 1 };
        manifest.Sprites["ui/panel"] = Sprite;
        manifest.Data["ui-16"] = new PakData("data/ui-16.fnt");
        // Sounds are empty. The data bytes use the same key as manifest.Data, which PakContent
        // checks in its constructor.
        return new PakContent(manifest, [Page], new Dictionary<string, byte[]>(), new Dictionary<string, byte[]> { ["ui-16"] = Font });
    }

    [Fact]
    public void PakWriterOutputReadsBackThroughPakReader()
    {
        var pak = Path.Combine(_dir, PakEntries.PakFileName);
        PakWriter.Write(pak, Content());
        using var reader = PakReader.Open(pak);
        Assert.Equal(1, reader.Manifest.AtlasPages);
        Assert.Equal(Sprite, reader.Manifest.Sprites["ui/panel"]);
        Assert.Equal(Page, reader.ReadAtlasPage(0));
        Assert.Equal(Font, reader.ReadData("ui-16"));
        // Manifest says one page, so index 1 is out of range; a data key missing from the manifest
        // throws KeyNotFoundException instead.
        Assert.Throws<InvalidDataException>(() => reader.ReadAtlasPage(1));
        Assert.Throws<KeyNotFoundException>(() => reader.ReadData("ui-32"));
    }

    [Fact]
    public void DistWriterReplacesTheWholeTree()
    {
        var dist = Path.Combine(_dir, "dist");
        Directory.CreateDirectory(dist);
        // A stale page number placed beforehand shows that Write clears the folder rather than
        // writing over it.
        File.WriteAllText(Path.Combine(dist, "atlas_7.png"), "stale");
        DistWriter.Write(dist, Content());
        Assert.False(File.Exists(Path.Combine(dist, "atlas_7.png")));
        Assert.Equal(Page, File.ReadAllBytes(Path.Combine(dist, PakEntries.AtlasPage(0))));
        // The data file lands at the relative path stored in its PakData entry.
        Assert.Equal(Font, File.ReadAllBytes(Path.Combine(dist, "data", "ui-16.fnt")));
        Assert.Equal(Sprite, PakManifest.FromJson(File.ReadAllText(Path.Combine(dist, PakEntries.Manifest))).Sprites["ui/panel"]);
    }

    [Fact]
    public void PakContentRefusesAManifestThatDisagreesWithItsBytes()
    {
        var manifest = new PakManifest { AtlasPages = 2 };
        // The manifest declares two pages, but only one page's bytes are given.
        Assert.Throws<ArgumentException>(() => new PakContent(manifest, [Page], new Dictionary<string, byte[]>()));
        manifest.AtlasPages = 1;
        manifest.Sounds["hit"] = new PakSound("sounds/hit.wav");
        // The manifest names sound "hit", but no bytes are given for it.
        Assert.Throws<ArgumentException>(() => new PakContent(manifest, [Page], new Dictionary<string, byte[]>()));
        // The sound now matches, but the data bytes carry a key ("ui-16") that the manifest's Data
        // does not list.
        Assert.Throws<ArgumentException>(() => new PakContent(manifest, [Page], new Dictionary<string, byte[]> { ["hit"] = Page },
            new Dictionary<string, byte[]> { ["ui-16"] = Font }));
    }
}
