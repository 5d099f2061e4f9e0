namespace ObleFen.Assets.Pak;

/// <summary>
/// A distribution data file, keyed in the manifest by its relative data path.
/// </summary>
public sealed record PakData(string File);
