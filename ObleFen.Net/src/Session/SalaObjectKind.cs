namespace ObleFen.Net.Session;

/// <summary>What a map object is, by its server name (<see cref="SalaInteraction.ClassifyObject"/>).</summary>
public enum SalaObjectKind { None, SpawnMarker, Exit, Sign, Mailbox, AdventureBook, MapObject }
