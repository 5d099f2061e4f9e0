namespace ObleFen.Net.Wire;

using System.Globalization;

/// <summary>
///     The <c>nMp</c> message payload — the map-drop message content, exactly <c>MAP-x-y</c>.
/// </summary>
public static class NMpMessage {
  /// <summary>Splits <c>MAP-x-y</c> from the RIGHT, so a hyphen in the map name survives.</summary>
  public static (string Map, int X, int Y) Parse(string content) {
    var last = content.LastIndexOf('-');
    // With "a-b-3-4", last points at "-4" and second at "-3", giving map "a-b".
    var second = last > 0 ? content.LastIndexOf('-', last - 1) : -1;
    // Fewer than two hyphens, or only one after index 0, is rejected. Non-numeric or empty
    // coordinates make int.Parse throw.
    if (second < 0) {
      throw new FormatException($"nMp '{content}' is not <map>-<x>-<y>.");
    }

    return (
        content[..second],
        int.Parse(content[(second + 1)..last], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
        int.Parse(content[(last + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
  }
}
