// Stand-in for the Latchkey package (OS credential store), which NuGet does not serve:
// only the members ObleFen.Net's NativeCredentialVault calls.
namespace Latchkey;

public static class LatchkeyFactory
{
    public static ILatchkey Create(string service) => new FileLatchkey(service);
}
