using Microsoft.Extensions.Logging;
using ObleFen.Game;
using ObleFen.Net.Diagnostics;

var address = ServerAddress.Load(args);
// The provider is disposed last, after the game, so it flushes every line the game logged.
using var logProvider = new ClientLogProvider(standardError: Console.Error);
using var loggerFactory = LoggerFactory.Create(logging => logging.AddProvider(logProvider));
using var game = new FenvofenGame(address.Host, address.Port, $"http://{address.Host}:{address.HttpPort}", loggerFactory);
game.Run();
