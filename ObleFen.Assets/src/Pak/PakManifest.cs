using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Assets.Pak;

/// <summary>
/// The <c>manifest.json</c> catalog inside <c>game.pak</c> — the single index the client resolves logical
/// asset names through instead of filesystem layout.
/// </summary>
[JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
public sealed class PakManifest
{
  public const int CurrentVersion = 2;

  /// <summary>
  /// A manifest with no version field reads back as CurrentVersion, because this initializer runs
  /// before deserialization.
  /// </summary>
  public int Version { get; set; } = CurrentVersion;

  /// <summary>How many <see cref="PakEntries.AtlasPage"/> PNGs the pak carries.</summary>
  public int AtlasPages { get; set; }

  /// <summary>Logical registry key → frame - serialized in sorted order so the manifest (and the pak's
  /// content hash) is byte-stable run over run.</summary>
  public SortedDictionary<string, PakSprite> Sprites { get; } =
    new(StringComparer.Ordinal);

  /// <summary>Sound effect name → file, keyed by the bare effect name.</summary>
  public SortedDictionary<string, PakSound> Sounds { get; } =
    new(StringComparer.Ordinal);

  /// <summary>Relative data path → file.</summary>
  public SortedDictionary<string, PakData> Data { get; } =
    new(StringComparer.Ordinal);

  /// <summary>
  /// The camelCase policy renames properties but not dictionary keys, so logical keys round-trip
  /// unchanged.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = true,
  };

  public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

  /// <summary>
  /// The get-only dictionaries have no setters; the class-level Populate handling fills them in
  /// place, so they keep their ordinal comparers.
  /// </summary>
  public static PakManifest FromJson(string json) =>
    JsonSerializer.Deserialize<PakManifest>(json, JsonOptions)
    ?? throw new InvalidDataException("manifest.json deserialized to null.");

  /// <summary>Tile-animation group → frame count.</summary>
  public SortedDictionary<string, int> TileAnimations { get; } = new(StringComparer.Ordinal);
}
