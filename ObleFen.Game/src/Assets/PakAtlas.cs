using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObleFen.Assets.Pak;
using ObleFen.Assets.Ui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Game.WorldSim;

namespace ObleFen.Game.Assets;

/// <summary>
/// The deliverable's game.pak as a render atlas, read through
/// ObleFen.Assets.Pak.PakReader. Sprites are drawn from one shared atlas
/// page texture by their (X,Y,W,H) rect, placed by their registration points.
/// </summary>
public sealed class PakAtlas : IDisposable
{
    private readonly PakReader _pak;
    private readonly GraphicsDevice _device;
    /// <summary>
    /// One slot per atlas page; null until Warm, WarmAll or LoadPage uploads it, and every draw
    /// from a null page returns false.
    /// </summary>
    private readonly Texture2D?[] _pages;
    /// <summary>
    /// Keyed by resolved frame key, not by the base tile key, because DrawOverhead looks up the
    /// frame.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _overheads = new(StringComparer.Ordinal);
    private readonly TileAnimation _tileAnimation;
    /// <summary>
    /// Replaced on each update, not accumulated, so the caller owns the timeline.
    /// </summary>
    private TimeSpan _tileAnimationTime;

    /// <summary>The pak file this atlas was opened from (full path).</summary>
    public string Source { get; private init; } = "";

    private PakAtlas(PakReader pak, GraphicsDevice device)
    {
        _pak = pak;
        _device = device;
        // Sized from the manifest's page count; pages are decoded lazily, not here.
        _pages = new Texture2D?[pak.Manifest.AtlasPages];
        // Given Has so idle-frame lookups can test whether a frame key exists in this pak.
        MobIdleAnimation = new MobIdleAnimation(Has);
        _tileAnimation = new TileAnimation(pak.Manifest.Sprites.Keys, pak.Manifest.TileAnimations);
    }

    public MobIdleAnimation MobIdleAnimation { get; }

    /// <summary>Current bank-local timeline for frame-cycled map tiles.</summary>
    public void UpdateTileAnimation(TimeSpan elapsed) => _tileAnimationTime = elapsed;

    /// <summary>Resolve a cycling tile through its bank timeline.</summary>
    public string TileFrame(string key) => _tileAnimation.Frame(key, _tileAnimationTime);

    public static PakAtlas Open(GraphicsDevice device)
        => Open(device, AppContext.BaseDirectory, Environment.GetEnvironmentVariable("FENVOFEN_PAK"));

    public static PakAtlas Open(GraphicsDevice device, string executableDirectory, string? pakOverride)
    {
        // Search order is the override, then data/, then the bundle resource, then the output
        // directory; the first existing file wins.
        foreach (var candidate in new[]
        {
            pakOverride,
            Path.Combine(executableDirectory, "data", "game.pak"),
            InstallationPaths.BundleResource(executableDirectory, "data", "game.pak"),
            Path.Combine(executableDirectory, "game.pak"),
        })
        {
            // A null or empty override is skipped rather than passed to File.Exists.
            if (candidate is { Length: > 0 } && File.Exists(candidate))
                return new PakAtlas(PakReader.Open(candidate), device) { Source = Path.GetFullPath(candidate) };
        }
        // Reached only when no candidate exists.
        throw new FileNotFoundException(
            "game.pak not found (looked at $FENVOFEN_PAK, data/, bundle Resources/data/ and the output directory). " +
            "Build the pak first: run `make pack` (or `dotnet build`).");
    }

    public bool Has(string key) => _pak.Manifest.Sprites.ContainsKey(key);

    /// <summary>Bounds in the same anchor coordinate system as <see cref="DrawAnchored"/>: a
    /// top-left value of zero is the image's registration point, not necessarily its first texel.</summary>
    public bool TryGetSpriteBounds(string key, out Rectangle bounds)
    {
        if (_pak.Manifest.Sprites.TryGetValue(key, out var sprite))
        {
            // The origin is the registration point. For example, RegX 16, RegY 40, W 32 and H 48
            // give (-16, -40, 32, 48).
            bounds = new Rectangle(-sprite.RegX, -sprite.RegY, sprite.W, sprite.H);
            return true;
        }
        bounds = default;
        return false;
    }

    /// <summary>Visible non-transparent raster bounds in the same anchor coordinate system as
    /// <see cref="DrawAnchored"/> — for presentation that follows the pixels rather than the
    /// authored registration rectangle. A sprite without content bounds falls back to rect bounds;
    /// one whose content is empty yields false.</summary>
    public bool TryGetSpriteContentBounds(string key, out Rectangle bounds)
    {
        bounds = default;
        if (!_pak.Manifest.Sprites.TryGetValue(key, out var sprite)) return false;
        // Sprites without content bounds keep the rect fallback.
        if (sprite.ContentBounds is not { } raw) return TryGetSpriteBounds(key, out bounds);
        // A zero or negative content size means the sprite has no visible pixels, so no bounds are
        // reported.
        if (raw.W <= 0 || raw.H <= 0) return false; // content-empty sprite

        // The content rect is moved into anchor space. For example, raw X 4 with RegX 16 gives
        // -12.
        bounds = new Rectangle(raw.X - sprite.RegX, raw.Y - sprite.RegY, raw.W, raw.H);
        return true;
    }

    public byte[] ReadData(string key) => _pak.ReadData(key);

    /// <summary>Decode the listed atlas pages — and every frame of any animation group those keys
    /// belong to, so a cycling tile's later frames are paged in too — and build the overhead textures
    /// for the listed keys upfront, then return. Doing this during the automatic-login flow pays the
    /// decode/upload cost before the first walk into a map.</summary>
    public void Warm(IEnumerable<string> spriteKeys, IEnumerable<string> overheadKeys)
    {
        // Overhead keys expand to every frame of their animation group, and keys absent from the
        // pak are dropped.
        var overheadKeyList = overheadKeys.SelectMany(key => _tileAnimation.WarmKeys(key))
                                          .Where(Has).Distinct(StringComparer.Ordinal).ToList();
        // Overhead keys' pages are included because BuildOverhead reads the cached page texture's
        // width and needs that page loaded.
        var spriteKeyList = spriteKeys.SelectMany(key => _tileAnimation.WarmKeys(key))
                           .Concat(overheadKeyList)
                           .Select(key => _pak.Manifest.Sprites.TryGetValue(key, out var sprite) ? sprite.Atlas : -1)
                           .Where(page => page >= 0)
                           .Distinct().ToList();

        // Decode+upload any listed page not already cached (straight to a premultiplied texture;
        // the straight page is kept only long enough to cut this pass's overheads out of it).
        var straightPages = new Dictionary<int, Color[]>();
        // Only uncached pages are decoded; their straight pixels are kept for the overhead pass
        // below.
        foreach (var index in spriteKeyList)
            if (_pages[index] is null) straightPages[index] = LoadPage(index);
        foreach (var key in overheadKeyList)
        {
            // An overhead that is already built is kept, so repeated Warm calls don't rebuild or
            // leak textures.
            if (_overheads.ContainsKey(key)) continue;
            var sprite = _pak.Manifest.Sprites[key];
            // The page was cached by an earlier call, so its straight pixels are gone and must be
            // decoded again without caching.
            if (!straightPages.TryGetValue(sprite.Atlas, out var straight))
            {
                straight = DecodeStraightPage(sprite.Atlas);
                straightPages[sprite.Atlas] = straight;
            }
            _overheads[key] = BuildOverhead(sprite, straight);
        }
    }

    /// <summary>Decode+upload every atlas page not yet loaded, so no Texture2D.SetData upload
    /// happens on a frame.</summary>
    public void WarmAll()
    {
        // This loads pages only; no overhead textures are built here.
        for (var i = 0; i < _pages.Length; i++)
            if (_pages[i] is null) LoadPage(i);
    }

    /// <summary>Load an atlas page and upload it with premultiplied alpha. The straight page is
    /// handed back (a transient decode buffer) so a caller needing straight pixels for the same
    /// page can use them without re-decoding.</summary>
    private Color[] LoadPage(int index)
    {
        Texture2D page;
        using (var stream = new MemoryStream(_pak.ReadAtlasPage(index)))
            page = Texture2D.FromStream(_device, stream);
        // The PNG is read back as straight RGBA, converted, and uploaded again to the same
        // texture.
        var data = new Color[page.Width * page.Height];
        page.GetData(data);
        var premultiplied = new Color[data.Length];
        for (var i = 0; i < data.Length; i++)
            premultiplied[i] = Color.FromNonPremultiplied(data[i].R, data[i].G, data[i].B, data[i].A);
        page.SetData(premultiplied);
        _pages[index] = page;
        // Returns the straight pixels, not the premultiplied ones, so the overhead keying sees the
        // original colours.
        return data;
    }

    /// <summary>Load a page as straight (unassociated) RGBA without caching a texture — the source
    /// pixels for overhead cutouts, which must not be alpha-multiplied.</summary>
    private Color[] DecodeStraightPage(int index)
    {
        using var stream = new MemoryStream(_pak.ReadAtlasPage(index));
        // This texture only serves as a decoder and is disposed on return.
        using var page = Texture2D.FromStream(_device, stream);
        var straight = new Color[page.Width * page.Height];
        page.GetData(straight);
        return straight;
    }

    // OVERHEAD RULE: each overhead frame's near-black matte is alpha-keyed away and its remaining pixels drawn at 0.6 alpha.
    private const int OverheadBlackThreshold = 24;
    /// <summary>
    /// Default alpha for DrawOverhead.
    /// </summary>
    private const float OverheadBlendAlpha = 0.6f;

    private Texture2D BuildOverhead(PakSprite s, Color[] straightPage)
    {
        // The straight buffer has the cached page's dimensions, so the cached texture's width
        // serves as its row stride.
        var pageWidth = _pages[s.Atlas]!.Width;
        var pixels = new Color[s.W * s.H];
        for (var y = 0; y < s.H; y++)
            for (var x = 0; x < s.W; x++)
            {
                // Row-major index into the whole page, offset by the sprite's rect.
                var c = straightPage[(s.Y + y) * pageWidth + s.X + x];
                // All three channels must be at most 24 to be keyed out, whatever the alpha. (20,
                // 10, 24) is removed, while (25, 0, 0) is kept and premultiplied.
                pixels[y * s.W + x] = (c.R <= OverheadBlackThreshold && c.G <= OverheadBlackThreshold && c.B <= OverheadBlackThreshold)
                    ? Color.Transparent
                    : Color.FromNonPremultiplied(c.R, c.G, c.B, c.A);
            }
        var texture = new Texture2D(_device, s.W, s.H);
        texture.SetData(pixels);
        return texture;
    }

    public void Dispose()
    {
        // Page and overhead textures are released before the pak reader.
        foreach (var page in _pages) page?.Dispose();
        foreach (var overhead in _overheads.Values) overhead.Dispose();
        _pak.Dispose();
    }

    /// <summary>Draw a sprite at its registration point — pixel (x, y) is where the source
    /// sits in its canvas. False when the key is not in the pak.</summary>
    public bool Draw(SpriteBatch batch, string key, int x, int y, Color color)
    {
        if (!_pak.Manifest.Sprites.TryGetValue(key, out var s)) return false;
        var texture = _pages[s.Atlas];
        if (texture is null) return false;
        // No registration offset is applied; the rect's top-left lands at (x, y).
        batch.Draw(texture, new Vector2(x, y), new Rectangle(s.X, s.Y, s.W, s.H), color);
        return true;
    }

    /// <summary>Draw a map tile at its resolved animation frame.</summary>
    public bool DrawTile(SpriteBatch batch, string key, int x, int y, Color color)
    {
        // The key is resolved to its current animation frame before the sprite lookup.
        var frame = TileFrame(key);
        if (!_pak.Manifest.Sprites.TryGetValue(frame, out var sprite)) return false;
        var texture = _pages[sprite.Atlas];
        if (texture is null) return false;
        // Always drawn into a 32×32 cell, stretched whatever the frame's own size.
        batch.Draw(texture, new Rectangle(x, y, 32, 32),
                   new Rectangle(sprite.X, sprite.Y, sprite.W, sprite.H), color);
        return true;
    }

    /// <summary>Draw a sprite so its registration point lands at (x, y) — (-RegX, -RegY)
    /// defines its visual top-left. False when the key is not in the atlas.</summary>
    public bool DrawAnchored(SpriteBatch batch, string key, int x, int y, Color? color = null)
    {
        if (!_pak.Manifest.Sprites.TryGetValue(key, out var s)) return false;
        var texture = _pages[s.Atlas];
        if (texture is null) return false;
        // For example, RegX 16 and RegY 40 drawn at (100, 100) put the rect's top-left at (84,
        // 60).
        batch.Draw(texture, new Vector2(x - s.RegX, y - s.RegY),
                   new Rectangle(s.X, s.Y, s.W, s.H), color ?? Color.White);
        return true;
    }

    /// <summary>Draw an item icon stretched to <paramref name="dest"/> — the pak's per-item
    /// canvas scaled into a button or panel cell, the analog of Picture.setWidth/setHeight
    /// (and of <see cref="ObleFen.Game.WorldSim.IWorldCanvas.DrawScaled"/>). An optional
    /// clip crops the stretched destination source-proportionally, the analog of
    /// Flash UILoader.setClipArea. False when the key is not in the atlas.</summary>
    public bool DrawIcon(SpriteBatch batch, string key, Rectangle dest, Color color, Rectangle? clip = null)
    {
        if (!_pak.Manifest.Sprites.TryGetValue(key, out var s)) return false;
        var texture = _pages[s.Atlas];
        if (texture is null) return false;
        DrawClipped(batch, texture, new Rectangle(s.X, s.Y, s.W, s.H), dest, color, clip);
        return true;
    }

    /// <summary>Draw a registry image by its full interpretation: a meta-bearing sprite's own
    /// 9-slice insets stretch to <paramref name="dest"/> patch by patch; otherwise
    /// single-stretch. The optional clip crops the stretched destination
    /// source-proportionally (Flash setClipArea analog). False when the key is not in
    /// the pak.</summary>
    public bool DrawNineSlice(SpriteBatch batch, string key, Rectangle dest, Color color, Rectangle? clip = null)
    {
        if (!_pak.Manifest.Sprites.TryGetValue(key, out var s)) return false;
        var texture = _pages[s.Atlas];
        if (texture is null) return false;
        // Without insets the whole rect is stretched once, with the same clip rule.
        if (!s.HasInsets)
        {
            DrawClipped(batch, texture, new Rectangle(s.X, s.Y, s.W, s.H), dest, color, clip);
            return true;
        }
        // HasInsets is taken to mean all four insets are set.
        foreach (var patch in NineSlice.Slices(
                     new UiRect(s.X, s.Y, s.W, s.H),
                     s.Left!.Value, s.Right!.Value, s.Top!.Value, s.Bottom!.Value,
                     new UiRect(dest.X, dest.Y, dest.Width, dest.Height)))
            DrawClipped(batch, texture, new Rectangle(patch.Src.X, patch.Src.Y, patch.Src.W, patch.Src.H),
                        new Rectangle(patch.Dst.X, patch.Dst.Y, patch.Dst.W, patch.Dst.H), color, clip);
        return true;
    }

    // Shared clipped-draw arithmetic — one formula, two doors (DrawIcon stretches a whole
    // canvas; DrawNineSlice stretches a patch), so the crop rule lives once. A null clip
    // draws unclipped; a crop that loses a full dimension draws nothing.
    private static void DrawClipped(SpriteBatch batch, Texture2D page, Rectangle source, Rectangle destination,
        Color color, Rectangle? clip)
    {
        if (clip is { } area)
            (source, destination) = Ui.GlyphClip.Crop(source, destination, area);
        // A crop can shrink either rect to zero, and drawing then is skipped.
        if (source.Width <= 0 || source.Height <= 0 || destination.Width <= 0 || destination.Height <= 0) return;
        batch.Draw(page, destination, source, color);
    }

    /// <summary>Draw a sub-region of a pak sprite at a destination — for building straight pixel
    /// crops the UI style doesn't have as named assets (e.g. a slice of the native mp/hp bar canvases).
    /// The rect is in the sprite's own pixel space; false when the key is not in the pak.</summary>
    public bool DrawRegion(SpriteBatch batch, string key, Rectangle srcRel, Rectangle dest, Color color)
    {
        if (!_pak.Manifest.Sprites.TryGetValue(key, out var s)) return false;
        var texture = _pages[s.Atlas];
        if (texture is null) return false;
        // srcRel is relative to the sprite's rect. For example, (0, 0, 10, 4) on a sprite at (100,
        // 200) reads (100, 200, 10, 4).
        var source = new Rectangle(s.X + srcRel.X, s.Y + srcRel.Y, srcRel.Width, srcRel.Height);
        batch.Draw(texture, dest, source, color);
        return true;
    }

    /// <summary>Draw the above-tile band: ONE 32×32 tile placed at (x, y) with no canvas
    /// registration, at its resolved animation frame, from the prebuilt black-alpha-keyed
    /// overhead texture blended at <paramref name="alpha"/>. False when no overhead was built
    /// for the key.</summary>
    public bool DrawOverhead(SpriteBatch batch, string key, int x, int y, float alpha = OverheadBlendAlpha)
    {
        // Overheads are stored per frame, so the key must be resolved before the lookup.
        key = TileFrame(key);
        if (!_overheads.TryGetValue(key, out var texture)) return false;
        // The overhead texture is premultiplied, so scaling all four channels by alpha fades it
        // correctly.
        batch.Draw(texture, new Rectangle(x, y, 32, 32), Color.White * alpha);
        return true;
    }
}
