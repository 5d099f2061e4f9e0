// Stand-in for the Latchkey package (OS credential store), which NuGet does not serve: the
// secrets stay in one JSON file per service in the user's config folder
// (Environment.SpecialFolder.ApplicationData, i.e. $XDG_CONFIG_HOME or ~/.config on Linux),
// readable by the user only, so a remembered sign-in survives a restart.
using System.Text.Json;

namespace Latchkey;

internal sealed class FileLatchkey(string service) : ILatchkey
{
    /// <summary>Relative when the user has no config folder at all, which VerifyPersistence refuses.</summary>
    internal static string Folder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "latchkey");

    private string StorePath => Path.Combine(Folder, service + ".json");

    public string? Get(string key) => Load().GetValueOrDefault(key);

    public void Set(string key, string value)
    {
        var secrets = Load();
        secrets[key] = value;
        Save(secrets);
    }

    public void Delete(string key)
    {
        var secrets = Load();
        if (secrets.Remove(key)) Save(secrets);
    }

    private Dictionary<string, string> Load() => File.Exists(StorePath)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StorePath)) ?? []
        : [];

    private void Save(Dictionary<string, string> secrets)
    {
        Directory.CreateDirectory(Folder);
        // Written beside the store and moved over it, so a crash never leaves a torn file.
        var temp = StorePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(secrets));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, StorePath, true);
    }
}
