using System.IO.Compression;

namespace ObleFen.Assets.Pak;

/// <summary>
/// Client-side read handle over an opened <c>game.pak</c>: parses <c>manifest.json</c> up front (fails
/// fast on a missing or malformed catalog) and hands out per-entry bytes on demand — atlas pages, sounds,
/// data — without pulling the whole archive into memory.
/// </summary>
public sealed class PakReader : IDisposable
{
  private readonly ZipArchive _zip;

  private PakReader(ZipArchive zip, PakManifest manifest)
  {
    _zip = zip;
    Manifest = manifest;
  }

  public PakManifest Manifest { get; }

  /// <summary>Opens <paramref name="pakPath"/> for reading and loads its manifest. The caller owns the
  /// returned reader and must <see cref="Dispose"/> it to release the underlying archive handle.</summary>
  public static PakReader Open(string pakPath)
  {
    var zip = ZipFile.OpenRead(pakPath);
    // If the manifest is missing or malformed, the archive is disposed before rethrowing; the
    // caller never gets a reader to dispose.
    try
    {
      // Disposing the StreamReader closes only the entry stream; the archive stays open for later
      // reads.
      using var reader = new StreamReader(GetEntry(zip, PakEntries.Manifest).Open());
      return new PakReader(zip, PakManifest.FromJson(reader.ReadToEnd()));
    }
    catch
    {
      zip.Dispose();
      throw;
    }
  }

  /// <summary>
  /// There is no manifest check here: a page out of range fails as a missing entry.
  /// </summary>
  public byte[] ReadAtlasPage(int page) => ReadEntry(PakEntries.AtlasPage(page));

  /// <param name="key">Logical sound name — the bare effect name, not the filename in the pak.</param>
  public byte[] ReadSound(string key)
  {
    // An unknown key throws KeyNotFoundException; a listed key whose zip entry is absent throws
    // InvalidDataException instead.
    if (!Manifest.Sounds.TryGetValue(key, out var entry))
      throw new KeyNotFoundException($"Sound '{key}' is not in the pak manifest.");
    return ReadEntry(entry.File);
  }

  /// <param name="key">Logical data key as listed in the manifest.</param>
  public byte[] ReadData(string key)
  {
    if (!Manifest.Data.TryGetValue(key, out var entry))
      throw new KeyNotFoundException($"Data '{key}' is not in the pak manifest.");
    return ReadEntry(entry.File);
  }

  public void Dispose() => _zip.Dispose();

  private static ZipArchiveEntry GetEntry(ZipArchive zip, string name) =>
    zip.GetEntry(name)
    ?? throw new InvalidDataException($"Pak entry '{name}' is missing.");

  private byte[] ReadEntry(string name)
  {
    // Each call decompresses the whole entry into a new array.
    using var stream = GetEntry(_zip, name).Open();
    using var buffer = new MemoryStream();
    stream.CopyTo(buffer);
    return buffer.ToArray();
  }
}
