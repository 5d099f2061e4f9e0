/*
 * Builds the server's host, game port and HTTP port. It starts from the record defaults, loads a
 * JSON file from beside the executable or from the bundle resources, then lets positional
 * command-line arguments override the result.
 */
using System.Globalization;
using System.Text.Json;

namespace ObleFen.Game;

public sealed record ServerAddress(string Host = "127.0.0.1", int Port = 1199, int HttpPort = 8199)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
    };

    public static ServerAddress Load(string[] arguments, string executableDirectory = null!)
    {
        executableDirectory ??= AppContext.BaseDirectory;

        // The first path that exists wins; if neither exists, the record defaults are used.
        var configurationPath = new[]
        {
            Path.Combine(executableDirectory, "config", "server.json"),
            InstallationPaths.BundleResource(executableDirectory, "config", "server.json"),
        }.FirstOrDefault(File.Exists);

        var fromFile = configurationPath is null
            ? new ServerAddress()
            : JsonSerializer.Deserialize<ServerAddress>(File.ReadAllText(configurationPath), JsonOptions) ?? throw new InvalidDataException($"Invalid server configuration: {configurationPath}");

        // One argument replaces Host, two also Port, three also HttpPort; a non-numeric port makes
        // int.Parse throw.
        return fromFile with
        {
            Host = arguments.Length > 0 ? arguments[0] : fromFile.Host,
            Port = arguments.Length > 1 ? int.Parse(arguments[1], CultureInfo.InvariantCulture) : fromFile.Port,
            HttpPort = arguments.Length > 2 ? int.Parse(arguments[2], CultureInfo.InvariantCulture) : fromFile.HttpPort,
        };
    }
}
