namespace ObleFen.Assets.Pak;

/// <summary>File for one sound-effect entry, keyed in the manifest by the bare effect name.</summary>
public sealed record PakSound(string File);
