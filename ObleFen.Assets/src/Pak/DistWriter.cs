namespace ObleFen.Assets.Pak;

/// <summary>Writes a <see cref="PakContent"/> tree as loose files. Wipes and recreates
/// <paramref name="distDir"/> each run so stale pages never linger; byte-identical inputs yield
/// byte-identical outputs.</summary>
public static class DistWriter
{
  public static void Write(string distDir, PakContent content)
  {
    ArgumentNullException.ThrowIfNull(content);
    // Deleting first means entries dropped from the content leave no file behind; anything else in
    // distDir goes too.
    if (Directory.Exists(distDir)) Directory.Delete(distDir, recursive: true);
    Directory.CreateDirectory(distDir);
    content.EmitAll((name, bytes) =>
    {
      var path = Path.Combine(distDir, name);
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      File.WriteAllBytes(path, bytes);
    });
  }
}
