namespace ObleFen.Game.Ui;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Globalization;

/// <summary>UI-layer stat bar: atlas chrome (ui.bar.frame + ui.bar.fill) with the label shadow-redrawn on top so it reads over ornament and fill alike.</summary>
public static class StatBar
{
	public const int Height = 16;

	public static void Draw(UiContext ui, SpriteBatch batch, int x, int y, int w, string label, Color tint, int cur, int max, float alpha = 1f) => Draw(ui, batch, new Rectangle(x, y, w, Height), StatBarModel.Create(label, cur, max), tint, alpha);

	public static void Draw(UiContext ui, SpriteBatch batch, Rectangle bounds, StatBarModel model, Color tint, float alpha = 1f) => Draw(new SpriteBatchUiCanvas(ui, batch), bounds, model, tint, alpha);

	public static void Draw(IUiCanvas canvas, Rectangle bounds, StatBarModel model, Color tint, float alpha = 1f)
	{
		canvas.DrawNineSlice("ui.bar.frame", bounds, Color.White * alpha);
		// The frame takes 2 pixels on each side. A bar narrower than 4 pixels gets no fill area
		// rather than a negative one.
		var inner = Math.Max(0, bounds.Width - 4);
		// The fill width truncates. For example, width 104 with fraction 0.5 gives a 50-pixel
		// fill, and fraction 0.999 gives 99.
		var fill = (int)(model.FillFraction * inner);
		// An empty fill is skipped rather than drawn at zero width.
		if (fill > 0) canvas.DrawNineSlice("ui.bar.fill", new Rectangle(bounds.X + 2, bounds.Y + 2, fill, bounds.Height - 4), tint * alpha);
		canvas.TextShadowedClipped(model.Text, bounds.X + 3, bounds.Y, Color.White, alpha, bounds);
	}
}

public readonly record struct StatBarModel(string Text, float FillFraction)
{
	/// <summary>Experience has one shared display rule: a live level shows its cur/needed total and partial fill; a max-level character shows a capped full bar, never the stale total.</summary>
	public static StatBarModel Experience(int current, int needed, bool isMaxLevel) => !isMaxLevel ? Create("XP", current, needed) : new StatBarModel("XP MAX", 1f);

	public static StatBarModel Create(string label, int current, int maximum)
	{
		// A negative maximum counts as 0, and current is clamped into 0..maximum. For example,
		// ("HP", 150, 100) gives "HP 100/100" with fill 1, and a maximum of 0 gives fill 0 instead
		// of dividing by zero.
		maximum = Math.Max(0, maximum);
		current = Math.Clamp(current, 0, maximum);
		var text = $"{label} {current.ToString(CultureInfo.InvariantCulture)}/{maximum.ToString(CultureInfo.InvariantCulture)}";
		return new StatBarModel(text, maximum > 0 ? current / (float)maximum : 0f);
	}
}
