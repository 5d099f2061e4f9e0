using ObleFen.Game.Ui;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Scenes;

/// <summary>Character-scene widgets: cell fields, action buttons, avatar frames, status lines.</summary>
internal static class AuthChrome
{
    public static readonly Color Ink = Color.White;
    public static readonly Color Gold = UiTheme.GoldTint;

    /// <summary>Auth-screen button with a gold label.</summary>
    public static void Button(IUiCanvas canvas, BitmapFont font, Rectangle bounds, string label, bool enabled, Point mouse) =>
        UiChrome.Button(canvas, font, bounds, label, mouse, enabled, Gold);
    public static readonly Color Error = new(214, 102, 102);
    public static readonly Color Info = new(120, 180, 235);

    /// <summary>Backdrop stretched across the whole canvas.</summary>
    public static void Backdrop(IUiCanvas canvas) => canvas.DrawNineSlice("ui.backdrop", new Rectangle(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight));

    public static void Heading(IUiCanvas canvas, string text)
    {
        // The heading is centred on x 544, the middle of the 1088 canvas, at double scale.
        canvas.TextCentered(text, 544, 96, Gold, 2);
        // The 240-wide divider starting at 424 is centred on the same x 544.
        canvas.DrawNineSlice("ui.divider", new Rectangle(424, 134, 240, 3));
    }

    /// <summary>Nine-sliced panel with a title bar; returns the content area below it.</summary>
    public static Rectangle Panel(IUiCanvas canvas, BitmapFont font, Rectangle bounds, string title)
    {
        canvas.DrawNineSlice("ui.panel", bounds);
        var titleBounds = WindowTitleBar.ForWindow(bounds).Bounds;
        // The region passed is the bar less its right 12 px; no close square is drawn here.
        canvas.DrawNineSlice("ui.title_bar", titleBounds, Color.White, new(titleBounds.X, titleBounds.Y, titleBounds.Width - 12, titleBounds.Height));
        // Centered over the panel's full width.
        canvas.TextShadowed(title, bounds.Center.X - font.Measure(title) / 2, titleBounds.Y + 4, Gold);
        // Content is inset 24 each side, 58 from the top and 18 from the bottom: bounds
        // (200,150,600,400) give (224,208,552,324).
        return new Rectangle(bounds.X + 24, bounds.Y + 58, bounds.Width - 48, bounds.Height - 76);
    }

    /// <summary>Labelled row: grayscale cell plate with the text field painted above it, one inset from its edges.</summary>
    public static Rectangle FormRow(IUiCanvas canvas, Rectangle content, int y, string label, bool active)
    {
        const int plateInsetX = 4, plateInsetY = 4;
        const int fieldInsetX = 12, fieldInsetY = 7;
        // The cell starts 108 px in, leaving that column for the label.
        var cell = new Rectangle(content.X + 108, y, content.Width - 108, 30);
        canvas.DrawGrayscaleNineSlice("ui.cell", new Rectangle(cell.X + plateInsetX, cell.Y + plateInsetY, cell.Width - plateInsetX * 2, cell.Height - plateInsetY * 2));
        // On a 30 px cell the plate is 22 tall and the field 16.
        canvas.DrawNineSlice("ui.field", new Rectangle(cell.X + fieldInsetX, cell.Y + fieldInsetY, cell.Width - fieldInsetX * 2, cell.Height - fieldInsetY * 2));
        canvas.Text(label, content.X, y + 8, active ? Ink : UiChrome.Muted);
        return cell;
    }

    /// <summary>Warm the avatar's two frame-1 stand tiles so it draws the first frame it's wanted.</summary>
    public static void WarmAvatar(UiContext ui, string body, string head)
    {
        List<string> tiles = new(2);
        // Empty names are skipped, and nothing is warmed when both are empty. The tile names match
        // those Avatar draws.
        if (body.Length > 0) tiles.Add($"{body}-F1-S");
        if (head.Length > 0) tiles.Add($"{head}-F1-S");
        if (tiles.Count > 0) ui.Atlas?.Warm(tiles, Array.Empty<string>());
    }

    /// <summary>Composed body+head stand pose in the frame; blue plate until the tiles load, centered not stretched.</summary>
    public static void Avatar(IUiCanvas canvas, string body, string head, Rectangle frame, Point fallback)
    {
        // An empty body, or a portrait not drawn yet, falls back to the blue plate fitted in the
        // frame.
        if (body.Length == 0 || !canvas.DrawAvatarPortrait($"{body}-F1-S", $"{head}-F1-S", frame))
            canvas.FillPlaceholder(PortraitLayout.Fit(frame, fallback), Color.CornflowerBlue);
    }

    public static void Status(IUiCanvas canvas, string text, int y, bool isError)
    {
        // Empty text draws nothing.
        if (text.Length == 0) return;
        canvas.TextCentered(text, 544, y, isError ? Error : Info);
    }
}
