// Stand-in for the game's server, which is not in this tree: the HTTP sign-in calls
// and MUS over TCP on 127.0.0.1, sharing one in-memory table of accounts and tokens.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ObleFen.Net.Crypto;
using ObleFen.Net.Lingo;
using ObleFen.Net.Protocol;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.GameServer;

public sealed partial class StandInServer : IDisposable
{
    /// <summary>The MUS error code (InvalidPassword) a refused logon is answered with.</summary>
    public const int LogonRefused = unchecked((int)0x800414A4);

    private readonly object _gate = new();
    private readonly List<Account> _accounts =
    [
        new("hero@example.com", "hero", new Character("Hero", "MaleGBod", "Head1")),
        new("vera@example.com", "vera", new Character("Vera", "MaleGBod", "Head2")),
        new("new@example.com", "new"),
    ];
    private readonly Dictionary<string, Link> _online = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<Link>> _groups = new(StringComparer.Ordinal);
    private readonly List<Link> _links = [];
    private readonly Blowfish _logonCipher = Blowfish.Default();
    private readonly HttpListener _http = new();
    private readonly TcpListener _mus;
    private bool _stopped;

    private StandInServer(int httpPort, int musPort)
    {
        _http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
        _mus = new TcpListener(IPAddress.Loopback, musPort);
    }

    public static StandInServer Start(int httpPort, int musPort)
    {
        var server = new StandInServer(httpPort, musPort);
        try
        {
            server._http.Start();
            server._mus.Start();
        }
        catch
        {
            server.Dispose();
            throw;
        }
        _ = server.ServeHttpAsync();
        _ = server.AcceptAsync();
        return server;
    }

    /// <summary>Closes both listeners and drops every connection.</summary>
    public void Dispose()
    {
        Link[] links;
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            links = [.. _links];
        }
        _http.Close();
        _mus.Stop();
        foreach (var link in links) link.Close();
    }

    // -- HTTP ----------------------------------------------------------------

    private async Task ServeHttpAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        (int Status, object Body) reply;
        try
        {
            using var request = JsonDocument.Parse(context.Request.InputStream);
            var json = request.RootElement;
            string Field(string name) => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            lock (_gate)
                reply = context.Request.Url!.AbsolutePath switch
                {
                    "/login" => Login(Field("email"), Field("password")),
                    "/restore" => Restore(Field("email"), Field("token")),
                    "/logout" => Logout(Field("token")),
                    "/createCharacter" => CreateCharacter(Field("token"), Field("name"), Field("bodyModel"), Field("head")),
                    _ => Error(404, "No such call."),
                };
        }
        catch (JsonException)
        {
            reply = Error(400, "The request is not JSON.");
        }
        using var response = context.Response;
        response.StatusCode = reply.Status;
        response.ContentType = "application/json";
        response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(reply.Body));
    }

    private (int, object) Login(string email, string password) =>
        _accounts.FirstOrDefault(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase) && a.Password == password) is { } account
            ? Roster(account, account.Issue())
            : Error(401, "Invalid email or password.");

    private (int, object) Restore(string email, string token) =>
        Owner(token) is { } account && account.Email.Equals(email, StringComparison.OrdinalIgnoreCase)
            ? Roster(account, token)
            : Error(401, "Please sign in again.");

    private (int, object) Logout(string token)
    {
        Owner(token)?.Revoked.Add(token);
        return (200, new { });
    }

    private (int, object) CreateCharacter(string token, string name, string body, string head)
    {
        if (Owner(token) is not { } account) return Error(401, "Please sign in again.");
        if (name.Length is < 3 or > 16 || !name.All(char.IsAsciiLetterOrDigit)) return Error(400, "A name is 3-16 letters or digits.");
        if (_accounts.SelectMany(a => a.Characters).Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "Name already taken.");
        var character = new Character(name, body, head);
        account.Characters.Add(character);
        return (200, new { token, character = Summary(character) });
    }

    private Account? Owner(string token) => _accounts.FirstOrDefault(a => a.Owns(token));

    private static (int, object) Roster(Account account, string token) =>
        (200, new { token, characters = account.Characters.Select(Summary).ToArray() });

    private static object Summary(Character c) => new { name = c.Name, body_model = c.Body, head = c.Head };

    private static (int, object) Error(int status, string text) => (status, new { error = text });

    // -- MUS -----------------------------------------------------------------

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await _mus.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            var link = new Link(tcp);
            lock (_gate)
            {
                if (_stopped)
                {
                    link.Close();
                    return;
                }
                _links.Add(link);
            }
            _ = Task.Factory.StartNew(() => Serve(link), TaskCreationOptions.LongRunning);
        }
    }

    private void Serve(Link link)
    {
        try
        {
            while (MusFrame.Read(link.Stream, _logonCipher) is { } message)
                Handle(link, message);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        catch (Exception e)
        {
            Console.Error.WriteLine($"MUS {link.Character?.Name ?? "(not logged on)"}: {e}");
        }
        finally
        {
            Drop(link);
        }
    }

    private void Handle(Link link, MusMessage message)
    {
        // Before a logon only the Logon counts.
        if (link.Character is not { } self)
        {
            if (message.Subject == "Logon") Logon(link, message);
            return;
        }
        if (message.Subject == MusConnectionWorker.PingSubject)
        {
            Push(link, ConnectionHeartbeat.ReplySubject, "");
            return;
        }
        foreach (var recipient in message.Recipients)
        {
            if (recipient == "System") Group(link, message.Subject, MusMessageText.Text(message));
            else if (recipient.StartsWith("system.", StringComparison.Ordinal)) Script(link, self, message.Subject, MusMessageText.Text(message));
            else Relay(self.Name, recipient, message);
        }
    }

    /// <summary>userID names a character, password is a token of the account that owns it. A second
    /// logon of the same character replaces the first connection.</summary>
    private void Logon(Link link, MusMessage message)
    {
        var content = message.Content as LPropList;
        string Property(string name) => (content?.Get(name) as LString)?.Value ?? "";
        var (user, password) = (Property("userID"), Property("password"));
        Character? character;
        Link? previous = null;
        lock (_gate)
        {
            character = _accounts.Where(a => a.Owns(password))
                .SelectMany(a => a.Characters).FirstOrDefault(c => c.Name == user);
            if (character != null)
            {
                _online.Remove(user, out previous);
                _online[user] = link;
                link.Character = character;
            }
        }
        previous?.Close();
        link.Send(new MusMessage
        {
            ErrorCode = character == null ? LogonRefused : 0,
            TimeStamp = Environment.TickCount,
            Subject = "Logon",
            SenderId = "System",
            Recipients = [user],
            Content = new LString(Property("movieID")),
        });
        // Refused: the reply goes out before the end of the stream; the client closes.
        if (character == null) link.EndSending();
    }

    /// <summary>JoinGroup / LeaveGroup to System, content "@group".</summary>
    private void Group(Link link, string subject, string group)
    {
        lock (_gate)
        {
            if (subject == "JoinGroup")
                (_groups.TryGetValue(group, out var members) ? members : _groups[group] = []).Add(link);
            else if (subject == "LeaveGroup" && _groups.TryGetValue(group, out var members))
                members.Remove(link);
        }
    }

    /// <summary>To "@group": every member, the sender too; otherwise the user of that name. The sender
    /// is the logged-on name for a player's message, system.script for the server's own.</summary>
    private void Relay(string sender, string recipient, MusMessage message)
    {
        Link[] targets;
        lock (_gate)
            targets = recipient.StartsWith('@')
                ? _groups.TryGetValue(recipient, out var members) ? [.. members] : []
                : _online.TryGetValue(recipient, out var user) ? [user] : [];
        var relayed = new MusMessage
        {
            TimeStamp = Environment.TickCount,
            Subject = message.Subject,
            SenderId = sender,
            Recipients = [recipient],
            Content = message.Content,
        };
        foreach (var target in targets) target.Send(relayed);
    }

    private void Script(Link link, Character self, string subject, string content)
    {
        switch (subject)
        {
            case "users/loadCharacter":
                foreach (var (reply, text) in Boot(self)) Push(link, reply, text);
                Announce(self);
                break;
            case "world/updatePosition":
                // map*body:x:y:head:dir:…
                var star = content.IndexOf('*');
                lock (_gate)
                    if (star > 0 && content[..star] == self.Map && AvatarWire.ParseAvatar(content[(star + 1)..]) is { } avatar)
                        (self.X, self.Y, self.Dir) = (avatar.X, avatar.Y, avatar.Dir);
                break;
            case "world/exit":
                // map-slot of an exit object: nMp, then the new map.
                var dash = content.LastIndexOf('-');
                List<(string Subject, string Text)> moved = [];
                lock (_gate)
                    if (dash > 0 && content[..dash] == self.Map && int.TryParse(content[(dash + 1)..], out var slot)
                        && StandInMap.ById[self.Map].Exits.TryGetValue(slot, out var exit))
                        moved = Arrive(self, StandInMap.ById[exit.Map], exit.X, exit.Y);
                foreach (var (reply, text) in moved) Push(link, reply, text);
                break;
            default:
                // Each area of the world answers its own subjects (StandInServer.<Area>.cs).
                _ = World(link, self, subject, content) || Trade(link, self, subject, content)
                    || Vault(link, self, subject, content) || Craft(link, self, subject, content)
                    || Party(link, self, subject, content) || Battle(link, self, subject, content);
                break;
        }
    }

    /// <summary>The answer to users/loadCharacter, MapFile last.</summary>
    private List<(string Subject, string Text)> Boot(Character self)
    {
        lock (_gate)
        {
            var map = StandInMap.ById[self.Map];
            return
            [
                ("Server Response", $"!!!{self.Name}::{self.Body}-{self.Head}:{map.Id}-x{self.X}y{self.Y}:20/20#10/10#0/30"),
                ("zCurrency", Currency(self)),
                ("zInventory", self.Items.Json()),
                ("zStats", StatsJson(self)),
                ("zQuests", QuestsJson(self, ActiveQuests(self))),
                ("zCraft", CraftJson(self)),
                ("zHirelings", PartyJson(self.Hirelings)),
                .. MapParts(map),
                ("MapFile", MapFile(self, map)),
            ];
        }
    }

    private (string Subject, string Text)[] MapParts(StandInMap map) =>
        [("zGeometry", map.Geometry), ("MapNpcs", map.Npcs), ("Benches", map.Benches), ("GroundHirelings", GroundBlob(map))];

    /// <summary>The zCurrency payload. Called under the lock.</summary>
    private static string Currency(Character c) => $$"""{"cash":{{c.Cash}},"gold":{{c.Gold}}}""";

    /// <summary>Field 7 lists the mobs left standing, field 9 the other characters online on the map. Called under the lock.</summary>
    private string MapFile(Character self, StandInMap map) => (map with { Mobs = LiveMobs(map) }).MapFile(string.Concat(_online.Values
        .Select(l => l.Character!).Where(c => c != self && c.Map == map.Id)
        .Select(c => $"[{c.Name}*{AvatarWire.BuildAvatar(c.Body, c.X, c.Y, c.Head, c.Dir)}:{c.Name}::::^Good^")));

    /// <summary>An NPC of the character's map offering <paramref name="service"/> within the client's 3-tile
    /// service reach; with <paramref name="at"/> (<c>map-slot</c>) only that NPC.</summary>
    private static MapNpc? ServiceNpc(Character self, string service, string? at = null) =>
        MapNpcsBlob.Parse(StandInMap.ById[self.Map].Npcs).FirstOrDefault(npc => npc.Services.Contains(service)
            && (at == null || at == $"{self.Map}-{npc.Slot}") && TilesAway(self, npc.X, npc.Y) <= 3);

    /// <summary>Chebyshev distance in tiles from the character.</summary>
    private static int TilesAway(Character self, int x, int y)
    {
        var (sx, sy) = WorldAnchor.TileOf(self.X, self.Y);
        var (tx, ty) = WorldAnchor.TileOf(x, y);
        return Math.Max(Math.Abs(sx - tx), Math.Abs(sy - ty));
    }

    private static void Push(Link link, string subject, string text) => link.Send(new MusMessage
    {
        TimeStamp = Environment.TickCount,
        Subject = subject,
        SenderId = "system.script",
        Recipients = [link.Character!.Name],
        Content = new LString(text),
    });

    /// <summary>Forgets a closed connection: its groups, and (unless a newer logon replaced it) its place
    /// online, telling its map group it is gone.</summary>
    private void Drop(Link link)
    {
        var self = link.Character;
        var gone = false;
        lock (_gate)
        {
            _links.Remove(link);
            foreach (var members in _groups.Values) members.Remove(link);
            if (self != null && _online.TryGetValue(self.Name, out var current) && current == link)
                gone = _online.Remove(self.Name);
        }
        link.Close();
        if (gone) Relay(self!.Name, "@" + self.Map, new MusMessage { Subject = "ImGone", Content = new LString("X") });
    }

    /// <summary>One MUS connection; sends may come from any connection's thread.</summary>
    private sealed class Link(TcpClient tcp)
    {
        private readonly object _write = new();
        public NetworkStream Stream { get; } = tcp.GetStream();
        public Character? Character { get; set; }

        public void Send(MusMessage message)
        {
            var frame = MusFrame.Encode(message);
            try
            {
                lock (_write) Stream.Write(frame);
            }
            // A broken connection is dropped by its own reader.
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }

        public void EndSending()
        {
            try { tcp.Client.Shutdown(SocketShutdown.Send); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        }

        public void Close() => tcp.Close();
    }
}
