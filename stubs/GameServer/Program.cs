// Stand-in for the game's server: starts it on 127.0.0.1 with the ports
// [httpPort] [musPort] (defaults as ServerAddress) and runs until Ctrl+C or SIGTERM.
using System.Globalization;
using System.Runtime.InteropServices;
using ObleFen.GameServer;

var httpPort = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8199;
var musPort = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 1199;
using var server = StandInServer.Start(httpPort, musPort);
Console.WriteLine($"Stand-in game server: HTTP http://127.0.0.1:{httpPort}/, MUS 127.0.0.1:{musPort}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.TrySetResult(); });
await stop.Task;
