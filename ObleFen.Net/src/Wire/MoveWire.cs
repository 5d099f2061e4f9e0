using System.Globalization;

namespace ObleFen.Net.Wire;

/// <summary>
///     One glide step: a mover's old and new position, in pixels.
/// </summary>
public sealed record MoveStep(string Name, int OldX, int OldY, int NewX, int NewY);

public static class MoveWire {
  internal const int TileSize = 32;
  private const int HalfTile = 16;

  /// <summary>
  ///     The content one move publishes: <c>{map}*{name}:{oldCol}:{oldRow}:{newCol}:{newRow}:M</c>.
  ///     Columns and rows, not pixels.
  /// </summary>
  public static string BuildStep(string map, string name, int oldX, int oldY, int newX, int newY) =>
      $"{map}*{name}:{Col(oldX)}:{Row(oldY)}:{Col(newX)}:{Row(newY)}:M";

  /// <summary>
  ///     One glide's content → a <see cref="MoveStep"/>, or null when it is not one. Anything up to a
  ///     <c>*</c> is skipped; columns and rows are converted back to pixels.
  /// </summary>
  public static MoveStep? ParseStep(string content) {
    // Only the first `*` counts as the end of the prefix.
    var marker = content.IndexOf('*', StringComparison.Ordinal);
    var fields = (marker >= 0 ? content[(marker + 1)..] : content).Split(':');
    // Field 5 must be exactly "M". Extra fields after it are ignored.
    if (fields.Length < 6 || fields[5] != "M" || fields[0].Length == 0) {
      return null;
    }

    return new MoveStep(fields[0], PxH(ParseInt(fields[1])),
        PxV(ParseInt(fields[2])), PxH(ParseInt(fields[3])),
        PxV(ParseInt(fields[4])));
  }

  /// <summary>
  ///     The server's move queue, oldest first: glides separated by <c>/</c>; entries that are not glides
  ///     are skipped.
  /// </summary>
  public static IReadOnlyList<MoveStep> ParseServerQueue(string content) {
    var steps = new List<MoveStep>();
    // Empty segments from leading, trailing or doubled `/` are dropped. Order is kept, so the
    // queue stays oldest first.
    foreach (var glide in content.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
      if (ParseStep(glide) is { } step) {
        steps.Add(step);
      }
    }

    return steps;
  }

  /// <summary>
  /// x=16 gives column 1, and x=48 gives column 2. Both map back exactly through PxH.
  /// </summary>
  private static int Col(int x) => (x + TileSize) / TileSize;

  /// <summary>
  /// y=0 gives row 1, and y=32 gives row 2. Both map back exactly through PxV.
  /// </summary>
  private static int Row(int y) => ((y + 64) / TileSize) - 1;

  /// <summary>
  /// Column 1 becomes x=16, the tile's horizontal center. A garbled column (0) becomes x=-16.
  /// </summary>
  private static int PxH(int col) => col * TileSize - HalfTile;

  /// <summary>
  /// Row 1 becomes y=0, the tile's top edge, unlike the centered x.
  /// </summary>
  private static int PxV(int row) => (row * TileSize) - TileSize;

  private static int ParseInt(string value) =>
      int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed)
          ? parsed
          : 0;
}
