/*
 * Tests the files the client keeps on disk. The settings store keeps a rebound key and window
 * positions across a reopen, and falls back to defaults when its file cannot be read. The server
 * address comes from config/server.json unless command-line arguments override it. The client log
 * hides passwords and rotates into numbered archives. Each test works in its own temp
 * subdirectory, which Dispose deletes.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Xna.Framework.Input;
using ObleFen.Game;
using ObleFen.Game.Ui;
using ObleFen.Net.Diagnostics;
using ObleFen.Net.Session;
using Xunit;

namespace ObleFen.Tests.Game;

public sealed class ClientFilesTests : IDisposable
{
    private static readonly Dictionary<string, WindowPos> Defaults = new() { ["inventory"] = new(0, 0) };
    private static readonly Dictionary<string, (int, int)> Sizes = new() { ["inventory"] = (200, 100) };

    private readonly string _dir = Directory.CreateTempSubdirectory("fenvofen-test-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SettingsKeepReboundKeyAndWindowsAcrossReopen()
    {
        var path = Path.Combine(_dir, "settings.json");
        // The block disposes the first store before a second one opens the same path, so the
        // values checked afterwards can only have come from the file.
        using (var store = ClientSettingsStore.Open(NullLogger<ClientSettingsStore>.Instance, path))
        {
            Assert.True(store.Settings.Keybinds.TryBind("world.open.map", 0, new KeyBinding(Keys.N)));
            store.Settings.SetWindows(new Dictionary<string, WindowPos> { ["inventory"] = new(300, 200) }, Defaults);
        }
        using var reopened = ClientSettingsStore.Open(NullLogger<ClientSettingsStore>.Instance, path);
        Assert.Equal(new KeyBinding(Keys.N), reopened.Settings.Keybinds.Binding("world.open.map"));
        // The window is 200 by 100 at 300,200 and lies wholly inside the 1088 by 768 area passed,
        // so the stored spot comes back as it was.
        Assert.Equal(new WindowPos(300, 200), reopened.Settings.RestoreWindows(Defaults, Sizes, 1088, 768)["inventory"]);
    }

    [Fact]
    public void UnreadableSettingsFileStartsFromDefaults()
    {
        var path = Path.Combine(_dir, "settings.json");
        File.WriteAllText(path, "{ not json");
        using var store = ClientSettingsStore.Open(NullLogger<ClientSettingsStore>.Instance, path);
        // M is the default key for world.open.map, as KeybindTests also shows.
        Assert.Equal(new KeyBinding(Keys.M), store.Settings.Keybinds.Binding("world.open.map"));
        Assert.Equal(Defaults["inventory"], store.Settings.RestoreWindows(Defaults, Sizes, 1088, 768)["inventory"]);
    }

    [Fact]
    public void ServerAddressComesFromConfigFileAndArgumentsOverrideIt()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "config"));
        File.WriteAllText(Path.Combine(_dir, "config", "server.json"), """{ "host": "localhost", "port": 2000 }""");
        // With no arguments the host and port come from the file. The third number, 8199, is not
        // in the file, so it is the built-in value.
        Assert.Equal(new ServerAddress("localhost", 2000, 8199), ServerAddress.Load([], _dir));
        Assert.Equal(new ServerAddress("127.0.0.1", 2100, 8300), ServerAddress.Load(["127.0.0.1", "2100", "8300"], _dir));
        // A port that is not a number throws FormatException, instead of falling back to the
        // file's value.
        Assert.Throws<FormatException>(() => ServerAddress.Load(["127.0.0.1", "port"], _dir));
    }

    [Fact]
    public void ClientLogRedactsPasswords()
    {
        var path = Path.Combine(_dir, "logs", "client.log");
        using (var provider = new ClientLogProvider(path))
        {
            var logger = provider.CreateLogger("Auth");
            // One password is passed as a structured argument and the next line carries it in
            // plain text as password=, so both paths are checked.
            logger.LogInformation("Login {Email} with {Password}", "ann@example.test", "hunter2");
            logger.LogInformation("Retry with password=hunter3");
        }
        var log = File.ReadAllText(path);
        Assert.Contains("ann@example.test", log);
        Assert.DoesNotContain("hunter", log);
        // Splitting on the marker gives one more part than there are markers, so this counts
        // exactly two redactions: one for each line.
        Assert.Equal(2, log.Split("[REDACTED]").Length - 1);
    }

    [Fact]
    public void ClientLogRotatesIntoNumberedArchivesDroppingTheOldest()
    {
        var path = Path.Combine(_dir, "client.log");
        using (var provider = new ClientLogProvider(path, maxBytes: 250, archiveCount: 2))
        {
            var logger = provider.CreateLogger("Rotate");
            for (var line = 1; line <= 4; line++) logger.LogInformation("line {Line} {Pad}", line, new string('x', 100));
        }
        Assert.Contains("line 4 ", File.ReadAllText(path));
        Assert.Contains("line 3 ", File.ReadAllText(path + ".1"));
        Assert.Contains("line 2 ", File.ReadAllText(path + ".2"));
        Assert.False(File.Exists(path + ".3"));
    }
}
