using System.Net;
using System.Net.Sockets;
using ObleFen.Game;
using ObleFen.GameServer;
using ObleFen.Net.Session;

namespace ObleFen.Tests.Server;

/// <summary>The stand-in server on free loopback ports, and NetSessions driven as the game drives them
/// (Pump once a frame).</summary>
internal sealed class StandIn : IDisposable
{
    public int HttpPort { get; } = FreePort();
    public int MusPort { get; } = FreePort();
    public StandInServer Server { get; private set; }
    private readonly List<NetSession> _sessions = [];

    public StandIn() => Server = StandInServer.Start(HttpPort, MusPort);

    public void Restart()
    {
        Server.Dispose();
        Server = StandInServer.Start(HttpPort, MusPort);
    }

    public NetSession Session(ICredentialVault? vault = null)
    {
        var session = new NetSession("127.0.0.1", MusPort, $"http://127.0.0.1:{HttpPort}", vault ?? new MemoryVault());
        _sessions.Add(session);
        return session;
    }

    /// <summary>Signs in and enters the world with the account's first character.</summary>
    public NetSession InWorld(string email = "hero@example.com", string password = "hero")
    {
        var session = Session();
        session.Login(email, password);
        // Login answers only through later pumps, so the character list is read only once the
        // state reaches SelectingCharacter.
        Until(session, () => session.Auth.State == AuthState.SelectingCharacter);
        // An account with no characters makes this index throw.
        session.EnterWorld(session.Auth.Characters[0]);
        // World stays null until the server admits the session.
        Until(session, () => session.World != null);
        return session;
    }

    /// <summary>Steps from the spawn onto tile (9,6), within the Old Guide's 3-tile service reach.</summary>
    public static void ToGuide(NetSession session) =>
        session.SendAll(session.World!.BuildLocalStep(session.World.SelfX, session.World.SelfY, 304, 192, 'W'));

    /// <summary>Pumps every 10 ms until <paramref name="done"/> holds; fails after 10 s.</summary>
    public static void Until(NetSession session, Func<bool> done)
    {
        // The condition is checked right after each pump, so one already met returns without
        // sleeping; the 10,000 ms deadline is only tested after a failed check.
        var deadline = Environment.TickCount64 + 10_000;
        while (true)
        {
            session.Pump();
            if (done()) return;
            if (Environment.TickCount64 > deadline) throw new TimeoutException("the session never got there");
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        // Sessions go first, while the server they talk to is still up.
        foreach (var session in _sessions) session.Dispose();
        Server.Dispose();
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick an unused loopback port, and stopping the listener frees it for
        // the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

internal sealed class MemoryVault : ICredentialVault
{
    public Dictionary<string, string> Secrets { get; } = [];
    public bool CheckAvailability() => true;
    /// <summary>
    /// Unknown emails read as null.
    /// </summary>
    public string? Read(string email) => Secrets.GetValueOrDefault(email);
    public void Write(string email, string token) => Secrets[email] = token;
    public void Delete(string email) => Secrets.Remove(email);
}
