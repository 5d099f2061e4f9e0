using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// Pure geometry for a character portrait: scale and centre a skin's own
/// bounding box inside a screen frame. Keeping this apart from the drawing
/// lets the geometry be tested without a graphics device.
/// </summary>
public static class PortraitLayout
{
    /// <summary>
    /// Fit <paramref name="spriteSize"/> inside <paramref name="frame"/>, centred.
    /// The scale never exceeds 1, so nothing here is ever scaled up. A character
    /// whose art is larger than the frame is scaled down to fit.
    /// </summary>
    public static Rectangle Fit(Rectangle frame, Point spriteSize)
    {
        // A 52 by 54 frame and a 16 by 24 sprite give min(3.25, 2.25), which is capped at 1. The
        // result is 16 by 24 at an offset of (18, 15).
        double scale = Math.Min(1d, Math.Min(
            (double)frame.Width / spriteSize.X,
            (double)frame.Height / spriteSize.Y));

        // Truncation rounds down, so the fitted size never exceeds the frame.
        int width = (int)(spriteSize.X * scale);
        int height = (int)(spriteSize.Y * scale);
        return new Rectangle(
            frame.X + (frame.Width - width) / 2,
            frame.Y + (frame.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// Fit a split avatar — body layer plus head layer — as one unit.
    /// Both layers come back from the one union rectangle so the offset each
    /// skin adds to the base image stays exact; two separate fits would
    /// round off their union and leave the face a pixel or two off the torso.
    /// </summary>
    public static (Rectangle Body, Rectangle Head) FitAvatar(
        Rectangle frame, Rectangle body, Rectangle head)
    {
        var bounds = Rectangle.Union(body, head);
        var destination = Fit(frame, bounds.Size);
        return (PlaceLayer(body, bounds, destination), PlaceLayer(head, bounds, destination));
    }

    private static Rectangle PlaceLayer(Rectangle layer, Rectangle bounds, Rectangle destination)
    {
        double scaleX = (double)destination.Width / bounds.Width;
        double scaleY = (double)destination.Height / bounds.Height;

        // Each edge is scaled from the union's origin, and the size is taken from the difference
        // of the truncated edges. Layers that touch in the source therefore still touch after
        // scaling.
        int left = destination.X + (int)((layer.Left - bounds.Left) * scaleX);
        int top = destination.Y + (int)((layer.Top - bounds.Top) * scaleY);
        int right = destination.X + (int)((layer.Right - bounds.Left) * scaleX);
        int bottom = destination.Y + (int)((layer.Bottom - bounds.Top) * scaleY);
        return new Rectangle(left, top, right - left, bottom - top);
    }
}
