using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace ObleFen.Game.Ui;

/// <summary>
/// Keeps <see cref="ClientSettings"/> as one JSON file in the per-user config folder, written
/// whenever a setting changes and again on Dispose.
/// </summary>
public sealed class ClientSettingsStore : IDisposable
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly string _path;
    private readonly ILogger<ClientSettingsStore> _logger;

    private ClientSettingsStore(string path, ClientSettings settings, ILogger<ClientSettingsStore> logger)
    {
        _path = path;
        _logger = logger;
        Settings = settings;
        Settings.Changed += Save;
    }

    public ClientSettings Settings { get; }

    /// <summary>The per-user file: settings.json under the FENVOFEN folder of the user's config directory.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "FENVOFEN", "settings.json");

    /// <summary>A missing or unreadable file starts from defaults, which replace it at the next save.</summary>
    public static ClientSettingsStore Open(ILogger<ClientSettingsStore> logger, string? path = null)
    {
        path ??= DefaultPath;
        JsonObject? saved = null;
        try
        {
            saved = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                ?? throw new JsonException("The settings file does not hold a JSON object.");
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            logger.LogInformation("No settings file at {Path}; using defaults", path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning("Settings file {Path} unreadable ({Error}); using defaults", path, error.Message);
        }
        return new ClientSettingsStore(path, new ClientSettings(saved), logger);
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Written beside the file and moved over it, so a crash mid-write leaves the old file whole.
            string temporary = _path + ".tmp";
            File.WriteAllText(temporary, Settings.ToJson().ToJsonString(Indented));
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Settings could not be saved to {Path} ({Error})", _path, error.Message);
        }
    }

    public void Dispose()
    {
        Settings.Changed -= Save;
        Save();
    }
}
