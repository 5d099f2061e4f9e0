/*
 * Builds and reads the colon-separated avatar strings. BuildAvatar lays out body, position, head
 * and facing, followed by fixed NONE fields. BuildImHere adds a suffix to that string, and
 * BuildUpdatePosition adds a map prefix. ParseAvatar recovers the first five fields.
 */
using System.Globalization;

namespace ObleFen.Net.Wire;

public static class AvatarWire
{
    public static string BuildAvatar(
        string body,
        int x,
        int y,
        string head,
        char dir) =>
        $"{body}:{x}:{y}:{head}:{dir}:NONE:NONE:{body}:NONE:NONE";

    /// <summary>
    /// Appends three empty fields, the alignment and the facing wrapped in plus signs, so the first
    /// five fields still parse with ParseAvatar.
    /// </summary>
    public static string BuildImHere(
        string body,
        int x,
        int y,
        string head,
        char dir,
        string alignment) =>
        BuildAvatar(body, x, y, head, dir) +
        $":::{alignment}:+{dir}+";

    /// <summary>
    /// The map is joined with '*' rather than ':', so splitting this string on ':' leaves the map
    /// attached to the body field.
    /// </summary>
    public static string BuildUpdatePosition(
        string map,
        string body,
        int x,
        int y,
        string head,
        char dir) =>
        $"{map}*{BuildAvatar(body, x, y, head, dir)}";

    public static (
        string Body,
        int X,
        int Y,
        string Head,
        char Dir)? ParseAvatar(string content)
    {
        var parts = content.Split(':');
        // Fewer than five fields or an empty body yields null; fields past the fifth are ignored.
        if (parts.Length < 5 || parts[0].Length == 0)
        {
            return null;
        }

        // Coordinates may carry a leading sign and are read without regard to the current culture,
        // so "-4" reads as -4.
        if (!int.TryParse(
                parts[1],
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out var x) ||
            !int.TryParse(
                parts[2],
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out var y))
        {
            return null;
        }

        // An empty facing field falls back to 'S', e.g. "Hero:3:-4:H1:" gives ("Hero", 3, -4,
        // "H1", 'S').
        return (
            parts[0],
            x,
            y,
            parts[3],
            parts[4].Length > 0 ? parts[4][0] : 'S');
    }
}
