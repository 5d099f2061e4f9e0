using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// Screen-text outline: eight one-pixel black runs before the colored one.
/// </summary>
public static class TextOutline
{
    public static void DrawCentered<TCanvas>(TCanvas canvas, string text, int centerX, int y,
        int textWidth, Color color, int scale = 1)
        where TCanvas : ITextCanvas =>
        Draw(canvas, text, centerX - textWidth / 2, y, color, scale: scale);

    public static void Draw<TCanvas>(TCanvas canvas, string text, int x, int y, Color color,
        float alpha = 1, int scale = 1, Rectangle? bounds = null)
        where TCanvas : ITextCanvas
    {
        // Adjacent one-pixel runs; no center run.
        for (int oy = -1; oy <= 1; oy++)
            for (int ox = -1; ox <= 1; ox++)
                if (ox != 0 || oy != 0)
                    DrawRun(canvas, text, x + ox, y + oy, Color.Black * alpha, scale, bounds);

        DrawRun(canvas, text, x, y, color * alpha, scale, bounds);
    }

    static void DrawRun<TCanvas>(TCanvas canvas, string text, int x, int y, Color color,
        int scale, Rectangle? bounds)
        where TCanvas : ITextCanvas
    {
        // Outline and fill are clipped to the same box.
        if (bounds is Rectangle rect)
        {
            canvas.TextClipped(text, x, y, color, rect, scale);
        }
        else
        {
            canvas.Text(text, x, y, color, scale);
        }
    }
}
