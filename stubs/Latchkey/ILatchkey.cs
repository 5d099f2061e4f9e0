// Stand-in for the Latchkey package (OS credential store), which NuGet does not serve:
// only the members ObleFen.Net's NativeCredentialVault calls.
namespace Latchkey;

/// <summary>One service's secrets, keyed by account.</summary>
public interface ILatchkey
{
    string? Get(string key);
    void Set(string key, string value);
    void Delete(string key);
}
