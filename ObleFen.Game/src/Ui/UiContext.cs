using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PakAtlas = ObleFen.Game.Assets.PakAtlas;

namespace ObleFen.Game.Ui;

/// <summary>
/// Drawing primitives for the client UI: the pak's artwork through the
/// atlas, and a one-pixel texture for plain rectangles.
/// </summary>
public sealed class UiContext : IDisposable
{
    /// <summary>
    /// PlayerStats starts as Empty, never null.
    /// </summary>
    public ObleFen.Net.Wire.PlayerStatsPayload PlayerStats { get; set; } =
        ObleFen.Net.Wire.PlayerStatsPayload.Empty;

    public UiContext(UiTheme theme, Texture2D pixel, PakAtlas? atlas,
        ClientSettings? settings = null)
    {
        Theme = theme;
        Pixel = pixel;
        Atlas = atlas;
        // Settings is never null; without one, a fresh ClientSettings is used.
        Settings = settings ?? new ClientSettings();
    }

    public UiTheme Theme { get; }
    public BitmapFont Font => Theme.Font;
    public ClientSettings Settings { get; }
    public InventoryPreferences InventoryPreferences => Settings.Inventory;
    /// <summary>
    /// Dispose releases this pixel and the atlas, so the context owns both.
    /// </summary>
    private Texture2D Pixel { get; }
    public PakAtlas? Atlas { get; }

    /// <summary>Draw an atlas entry at its anchor.</summary>
    public bool DrawAnchored(SpriteBatch batch, string key, int x, int y, Color color) =>
        Atlas?.DrawAnchored(batch, key, x, y, color) ?? false;

    /// <summary>
    /// A body portrait fit to a <see cref="PortraitLayout"/> frame, its own
    /// slot offsets ignored.
    /// </summary>
    public bool DrawPortrait(SpriteBatch batch, string key, Rectangle frame, Color color)
    {
        var atlas = Atlas;
        // With no atlas or an unknown key, nothing is drawn. The sheet size sets the fit.
        if (atlas == null || !atlas.TryGetSpriteBounds(key, out var sheet))
        {
            return false;
        }

        return atlas.DrawIcon(batch, key,
            PortraitLayout.Fit(frame, sheet.Size), color);
    }

    /// <summary>
    /// Body + face composite, placed together by
    /// <see cref="PortraitLayout.FitAvatar"/>. A missing face still paints
    /// the body alone; a missing body paints nothing.
    /// </summary>
    public bool DrawAvatarPortrait(SpriteBatch batch, string bodyKey, string headKey,
        Rectangle frame, Color color)
    {
        var atlas = Atlas;
        if (atlas == null || !atlas.TryGetSpriteBounds(bodyKey, out var body))
        {
            return false;
        }

        // A missing face falls back to the body-only fit, not the avatar fit.
        if (!atlas.TryGetSpriteBounds(headKey, out var head))
        {
            return DrawPortrait(batch, bodyKey, frame, color);
        }

        var (target, headTarget) = PortraitLayout.FitAvatar(frame, body, head);
        // If the body fails to draw, the face is not attempted.
        if (!atlas.DrawIcon(batch, bodyKey, target, color))
        {
            return false;
        }

        // The face belongs on the body; a decode miss there does not
        // unpaint it.
        atlas.DrawIcon(batch, headKey, headTarget, color);
        return true;
    }

    public static Texture2D CreatePixel(GraphicsDevice device)
    {
        var pixel = new Texture2D(device, 1, 1);
        // One white texel lets the draw colour tint it to any solid colour.
        pixel.SetData([Color.White]);
        return pixel;
    }

    // The two names below exist because the same pixel serves two jobs and
    // call sites read better with each: world-space markers (map markers,
    // manor plots) vs. last-resort sprite fallbacks.
    public void FillWorldRect(SpriteBatch batch, Rectangle rect, Color color) =>
        Fill(batch, rect, color);

    public void FillPlaceholder(SpriteBatch batch, Rectangle rect, Color color) =>
        Fill(batch, rect, color);

    void Fill(SpriteBatch batch, Rectangle rect, Color color) =>
        batch.Draw(Pixel, rect, color);

    public void Border(SpriteBatch batch, Rectangle rect, Color color, int thickness = 2)
    {
        // The edges lie inside rect. Each corner square is filled by two edges, so a translucent
        // colour builds up there.
        Fill(batch, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
        Fill(batch, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
        Fill(batch, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
        Fill(batch, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
    }

    /// <summary>
    /// This defaults to scale 2, while the shadowed variants default to 1.
    /// </summary>
    public void Text(SpriteBatch batch, string text, int x, int y, Color color, int scale = 2) =>
        Font.Draw(batch, text, x, y, color, scale);

    /// <summary>
    /// The centre uses the width measured at the same scale.
    /// </summary>
    public void TextCentered(SpriteBatch batch, string text, int centerX, int y, Color color, int scale = 2) =>
        Font.Draw(batch, text, centerX - Font.Measure(text, scale) / 2, y, color, scale);

    /// <summary>
    /// Screen-text variant: an 8-direction black border under the text.
    /// Layouts that measure width must use the plain <see cref="Font"/>
    /// text -- the outline never changes advances.
    /// </summary>
    public void TextShadowed(SpriteBatch batch, string text, int x, int y, Color color,
        float alpha, int scale = 1)
    {
        var canvas = new BitmapTextCanvas(Font, batch);
        TextOutline.Draw(canvas, text, x, y, color, alpha, scale);
    }

    public void TextShadowedClipped(SpriteBatch batch, string text, int x, int y,
        Color color, float alpha, Rectangle bounds, int scale = 1)
    {
        var canvas = new BitmapTextCanvas(Font, batch);
        TextOutline.Draw(canvas, text, x, y, color, alpha, scale, bounds);
    }

    public void Dispose()
    {
        Pixel.Dispose();
        Atlas?.Dispose();
    }
}
