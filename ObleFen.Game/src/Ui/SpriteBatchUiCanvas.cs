/*
 * Routes the drawing calls of IUiCanvas and ITextCanvas to the UiContext's theme, atlas, font and
 * helpers, using the SpriteBatch supplied at construction. The class keeps no state of its own
 * beyond those two values. Where a colour parameter is optional, null becomes white, except in
 * DrawItemIcon, where the tint is forwarded unchanged. Item and skill icons and shadowed text are
 * passed on to shared helpers together with this canvas, so those helpers draw through the same
 * adapter.
 */
namespace ObleFen.Game.Ui;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>Adapter from the FENVOFEN chrome vocabulary to the concrete SpriteBatch theme.</summary>
public sealed class SpriteBatchUiCanvas(UiContext ui, SpriteBatch batch) : IUiCanvas, ITextCanvas
{
	/// <summary>
	/// UiTheme receives this canvas and not the batch, so the item-icon helper draws through this
	/// adapter's methods.
	/// </summary>
	public bool DrawItemIcon(string key, int tier, Rectangle rect, Color? tint = null, Rectangle? clip = null) => UiTheme.DrawItemIcon(this, key, tier, rect, tint, clip);
	public void DrawSkillIcon(string key, int tier, Rectangle rect) => UiTheme.DrawSkillIcon(this, key, tier, rect);
	/// <summary>
	/// A missing colour becomes white before the theme draws the icon.
	/// </summary>
	public bool DrawIcon(string key, Rectangle rect, Color? color = null, Rectangle? clip = null) => ui.Theme.DrawIcon(batch, key, rect, color ?? Color.White, clip);
	public void DrawNineSlice(string key, Rectangle rect, Color? color = null, Rectangle? clip = null) => ui.Theme.DrawNineSlice(batch, key, rect, color ?? Color.White, clip);
	/// <summary>
	/// SpriteBatch has no desaturating effect, so the art is drawn under a neutral gray tint.
	/// </summary>
	public void DrawGrayscaleNineSlice(string key, Rectangle rect) => ui.Theme.DrawNineSlice(batch, key, rect, Color.LightGray);
	/// <summary>
	/// Returns false and draws nothing when the context has no atlas.
	/// </summary>
	public bool DrawSprite(string key, Point origin, Color tint) => ui.Atlas?.Draw(batch, key, origin.X, origin.Y, tint) ?? false;
	public void Border(Rectangle rect, Color color, int thickness = 2) => ui.Border(batch, rect, color, thickness);
	public void Text(string text, int x, int y, Color? color = null, int scale = 1) => ui.Text(batch, text, x, y, color ?? Color.White, scale);
	public void TextCentered(string text, int x, int y, Color color, int scale = 1) => ui.TextCentered(batch, text, x, y, color, scale);
	/// <summary>
	/// TextOutline gets this canvas, and it draws the shadow and the text through it.
	/// </summary>
	public void TextShadowed(string text, int x, int y, Color color, float alpha = 1f, int scale = 1) => TextOutline.Draw(this, text, x, y, color, alpha, scale);
	public void TextShadowedClipped(string text, int x, int y, Color color, float alpha, Rectangle bounds, int scale = 1) => TextOutline.Draw(this, text, x, y, color, alpha, scale, bounds);
	public bool DrawPortrait(string key, Rectangle frame, Color? color = null) => ui.DrawPortrait(batch, key, frame, color ?? Color.White);
	public bool DrawAvatarPortrait(string bodyKey, string? headKey, Rectangle frame, Color? color = null) => ui.DrawAvatarPortrait(batch, bodyKey, headKey, frame, color ?? Color.White);
	public void FillPlaceholder(Rectangle bounds, Color color) => ui.FillPlaceholder(batch, bounds, color);
	/// <summary>
	/// Clipping is done by the font against the given bounds.
	/// </summary>
	public void TextClipped(string text, int x, int y, Color color, Rectangle bounds, int scale = 1)
		=> ui.Font.DrawClipped(batch, text, x, y, color, bounds, scale);
}
