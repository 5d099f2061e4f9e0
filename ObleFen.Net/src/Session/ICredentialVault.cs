namespace ObleFen.Net.Session;

/// <summary>Keeps remembered sign-in tokens by email. Read, Write and Delete may be used only after
/// CheckAvailability has returned true.</summary>
public interface ICredentialVault
{
    bool CheckAvailability();
    string? Read(string email);
    void Write(string email, string token);
    void Delete(string email);
}
