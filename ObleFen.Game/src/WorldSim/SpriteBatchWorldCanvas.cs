/*
 * Implements IWorldCanvas by forwarding each call to the UI context, its atlas, its font and its
 * theme, drawing into the given sprite batch. Members that need the atlas degrade when it is
 * absent: frame lookups return an empty key, and sprite-bounds lookups and scaled draws return
 * false.
 */
using ObleFen.Game.Ui;
using MonoGame.Framework.Utilities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.WorldSim;

/// <summary>
/// Adapts UiContext, SpriteBatch, and asset cache to the headless WorldCanvas seam.
/// </summary>
public sealed class SpriteBatchWorldCanvas(UiContext ui, SpriteBatch batch) : IWorldCanvas
{
	/// <inheritdoc/>
	public bool HasAtlas => ui.Atlas is not null;

	/// <inheritdoc/>
	public string MobIdleFrame(string sprite, char direction, bool dances, int animationTick) =>
		ui.Atlas?.MobIdleAnimation.Frame(sprite, direction, dances, animationTick) ?? "";

	/// <inheritdoc/>
	public string NpcIdleFrame(string sprite, int animationTick) =>
		ui.Atlas?.MobIdleAnimation.NpcFrame(sprite, animationTick) ?? "";

	/// <inheritdoc/>
	public bool TryGetSpriteBounds(string key, out Rectangle bounds)
	{ bounds = default; return ui.Atlas?.TryGetSpriteBounds(key, out bounds) ?? false; }

	/// <inheritdoc/>
	public bool DrawAnchored(string key, int x, int y, Color color) =>
		ui.DrawAnchored(batch, key, x, y, color);

	/// <inheritdoc/>
	public bool DrawScaled(string key, Rectangle destination, Color color) =>
		ui.Atlas?.DrawIcon(batch, key, destination, color) ?? false;

	/// <inheritdoc/>
	public void FillWorldRect(Rectangle rect, Color color) =>
		ui.FillWorldRect(batch, rect, color);

	/// <inheritdoc/>
	public int MeasureText(string text) => ui.Font.Measure(text, 1);

	/// <inheritdoc/>
	public void TextCentered(string text, int x, int y, Color color, int scale)
	{
		// The width is measured at the drawing scale so that the outlined centring matches the
		// text actually drawn. MeasureText, by contrast, measures at scale 1 whatever scale a
		// later draw uses.
		int width = ui.Font.Measure(text, scale);
		TextOutline.DrawCentered(new BitmapTextCanvas(ui.Font, batch),
			text, x, y, width, color, scale);
	}

	/// <inheritdoc/>
	public void DrawNineSlice(string key, Rectangle rect, Color color) =>
		ui.Theme.DrawNineSlice(batch, key, rect, color);
}
