/*
 * Only entries with at least five fields and a non-empty first field become mobs; numbers that
 * fail to parse become zero, and optional trailing fields are read as false or null when absent.
 */
using System.Globalization;

namespace ObleFen.Net.Wire;

/// <summary>
///     The smob <c>dbData</c> blob parsed into <see cref="PresentMob"/>s: entries separated by <c>|</c>,
///     fields by <c>:</c>.
/// </summary>
public static class MobsBlob {
  public static IReadOnlyList<PresentMob> Parse(string blob) {
    var mobs = new List<PresentMob>();
    var entries = (blob ?? "").Split('|');
    // Empty entries are skipped but still advance index, so the position passed as index + 1
    // counts them: in "|x:1:2:3:4", mob x gets 2.
    for (var index = 0; index < entries.Length; index++) {
      if (entries[index].Length == 0) {
        continue;
      }

      var fields = entries[index].Split(':');
      if (fields.Length >= 5 && fields[0].Length > 0) {
        // Only the exact text "1" sets a flag.
        var behind = fields.Length > 7 && fields[7] == "1";
        var precise = fields.Length > 8 && fields[8] == "1";
        mobs.Add(new PresentMob(fields[0], ParseInt(fields[1]), ParseInt(fields[2]),
          ParseInt(fields[3]), ParseInt(fields[4]), index + 1, behind, precise) {
          Size = SpritePresentation.Size(fields.Length > 9 ? fields[9] : null),
          Facing = SpritePresentation.Facing(fields.Length > 10 ? fields[10] : null),
          NoDance = SpritePresentation.NoDance(fields.Length > 11 ? fields[11] : null),
        });
      }
    }

    return mobs;
  }

  /// <summary>
  /// "-5" parses to -5, while "" or "5.0" gives 0.
  /// </summary>
  private static int ParseInt(string value) =>
      int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed)
          ? parsed
          : 0;
}
