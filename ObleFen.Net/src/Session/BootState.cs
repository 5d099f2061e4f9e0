namespace ObleFen.Net.Session;

/// <summary>Where the MUS boot of one character stands (set by <see cref="BootFlow"/>); Connecting
/// until the logon is accepted.</summary>
public enum BootState { Connecting, LoadingCharacter, CreationPending, NeedsCreation, InWorld }
