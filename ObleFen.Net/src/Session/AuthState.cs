namespace ObleFen.Net.Session;

/// <summary>Where sign-in and character selection stand (set by <see cref="AuthFlow"/>); a restore
/// runs while Authenticating.</summary>
public enum AuthState { EnteringCredentials, Authenticating, AuthFailed, SelectingCharacter, Creating, CreatePending, Launching }
