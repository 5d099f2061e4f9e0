namespace ObleFen.Net.Wire;

/// <summary>The kinds of <c>Server Response</c> content (the server spells "Nonexistant").</summary>
public enum ServerResponseKind { Other, Boot, Nonexistant, CharacterCreated, CannotCreate }
