// Stand-in for the Latchkey package (OS credential store), which NuGet does not serve:
// only the members ObleFen.Net's NativeCredentialVault calls.
namespace Latchkey;

public static class Latchkey
{
    /// <summary>True when secrets stored for the service outlive this process: here, when the
    /// per-user store folder exists or can be made.</summary>
    public static bool VerifyPersistence(string service)
    {
        try
        {
            return Path.IsPathRooted(FileLatchkey.Folder) && Directory.CreateDirectory(FileLatchkey.Folder).Exists;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
