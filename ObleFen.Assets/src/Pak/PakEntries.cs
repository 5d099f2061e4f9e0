namespace ObleFen.Assets.Pak;

/// <summary>
/// Entry names of <c>game.pak</c>: a zip holding the packed atlas pages, effect sounds, and data files,
/// plus <c>manifest.json</c>.
/// </summary>
public static class PakEntries
{
  public const string Manifest = "manifest.json";
  public const string PakFileName = "game.pak";

  /// <summary>Zip-entry prefix for the distribution data tree.</summary>
  public const string DataDir = "data";

  /// <summary>
  /// EmitAll numbers pages from zero, so atlas_0.png is the first page.
  /// </summary>
  public static string AtlasPage(int page) => $"atlas_{page}.png";
}
