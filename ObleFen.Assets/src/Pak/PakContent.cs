namespace ObleFen.Assets.Pak;

/// <summary>
/// The packer's output in memory: the manifest plus the raw bytes of every atlas page, sound, and
/// data file the manifest names. Both sinks — a loose-file directory and a <c>game.pak</c> zip — are
/// writes of this one tree, so the directory/pak split can never drift.
/// Sounds and data are keyed by the manifest's logical keys (see <see cref="PakManifest"/>).
/// </summary>
public sealed class PakContent
{
  /// <summary>Throws if <paramref name="manifest"/>'s declared page count doesn't match the supplied pages
  /// or if the sound or data set disagrees between the manifest and the byte dictionaries — both would
  /// silently produce an inconsistent pak the client would only discover at load time.</summary>
  public PakContent(
    PakManifest manifest,
    IReadOnlyList<byte[]> atlasPages,
    IReadOnlyDictionary<string, byte[]> sounds,
    IReadOnlyDictionary<string, byte[]>? data = null)
  {
    ArgumentNullException.ThrowIfNull(manifest);
    ArgumentNullException.ThrowIfNull(atlasPages);
    ArgumentNullException.ThrowIfNull(sounds);
    // A null data dictionary counts as empty, so the manifest must then declare no data.
    data ??= NoData;
    // The page count must match exactly.
    if (manifest.AtlasPages != atlasPages.Count)
      throw new ArgumentException(
        $"Manifest declares {manifest.AtlasPages} atlas pages but {atlasPages.Count} were provided.", nameof(atlasPages));
    RequireBothWays(sounds.Keys, manifest.Sounds.Keys, "Sound", nameof(sounds));
    RequireBothWays(data.Keys, manifest.Data.Keys, "Data", nameof(data));
    Manifest = manifest;
    AtlasPages = atlasPages;
    Sounds = sounds;
    Data = data;
  }

  public PakManifest Manifest { get; }
  public IReadOnlyList<byte[]> AtlasPages { get; }
  public IReadOnlyDictionary<string, byte[]> Sounds { get; }
  public IReadOnlyDictionary<string, byte[]> Data { get; }

  /// <summary>Invokes <paramref name="emit"/> once per entry — <c>manifest.json</c>, each atlas page, each
  /// sound, each data file — with its pak/tree-relative name and bytes. Order is stable (manifest, pages
  /// in index order, sounds and data ordinally by key) so run-over-run output is comparable.</summary>
  public void EmitAll(Action<string, byte[]> emit)
  {
    ArgumentNullException.ThrowIfNull(emit);
    // The manifest is always written first, as UTF-8 JSON.
    emit(PakEntries.Manifest, System.Text.Encoding.UTF8.GetBytes(Manifest.ToJson()));
    for (var i = 0; i < AtlasPages.Count; i++)
      emit(PakEntries.AtlasPage(i), AtlasPages[i]);
    // These lookups rely on the constructor's check that manifest keys and byte keys match.
    foreach (var entry in Manifest.Sounds)
      emit(entry.Value.File, Sounds[entry.Key]);
    foreach (var entry in Manifest.Data)
      emit(entry.Value.File, Data[entry.Key]);
  }

  /// <summary>
  /// Both directions are checked: bytes without a manifest entry and manifest entries without bytes
  /// each throw, naming the first key found.
  /// </summary>
  private static void RequireBothWays(
    IEnumerable<string> haveBytes, IEnumerable<string> declared, string what, string param)
  {
    // Ordinal sets, so keys that differ only in case count as different entries.
    var have = haveBytes.ToHashSet(StringComparer.Ordinal);
    var want = declared.ToHashSet(StringComparer.Ordinal);
    foreach (var key in have)
      if (!want.Contains(key))
        throw new ArgumentException($"{what} '{key}' has bytes but no manifest entry.", param);
    foreach (var key in want)
      if (!have.Contains(key))
        throw new ArgumentException($"Manifest {what.ToLowerInvariant()} '{key}' has no bytes.", param);
  }

  private static readonly IReadOnlyDictionary<string, byte[]> NoData =
    new Dictionary<string, byte[]>(StringComparer.Ordinal);
}
