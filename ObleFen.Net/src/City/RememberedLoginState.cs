namespace ObleFen.Net.City;

/// <summary>What the login screen shows about "Remember me": whether the credential vault can keep a
/// token, whether a sign-out still has to be retried, and why remembering is unavailable.</summary>
public sealed record RememberedLoginState(bool CanRemember, bool SignOutPending, string? VaultNotice);
