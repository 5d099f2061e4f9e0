using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Channels;
using ObleFen.Net.City;
using ObleFen.Net.Crypto;
using ObleFen.Net.Lingo;
using ObleFen.Net.Protocol;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ObleFen.Game;

/// Owns the FSO server connection plus both login halves for one client window. <see cref="Pump"/>
/// runs on the game thread: auth responses, disconnects, and inbound MUS messages are dispatched there.
public sealed class NetSession : IDisposable
{
    /// <summary>
    /// Returned with status 0 for every transport or vault error, so AuthFlow always sees one error
    /// shape.
    /// </summary>
    private const string AuthFailureBody = "{\"error\":\"Unable to complete authentication. Please retry.\"}";

    public DisconnectState Disconnect { get; } = new();

    private readonly CancellationTokenSource _cts = new();
    // The MUS socket only: cancelled on reset and on failure while _cts keeps the auth tasks alive.
    // Non-null while Started.
    private CancellationTokenSource? _connectionCts;
    // The latest remembered-login state reported by the auth workers. Initial: unknown/false/empty.
    private RememberedLoginState _rememberedState = new(CanRemember: false, SignOutPending: false, null);
    public bool CanRemember => _rememberedState.CanRemember;
    public string? VaultNotice => _rememberedState.VaultNotice;
    public bool SignOutNeedsRetry => _rememberedState.SignOutPending;
    // Tracked separately so the login screen continues its exit animation after Pump replaces Auth.
    public bool SigningOut { get; private set; }
    public bool SignedOut { get; private set; }
    private string _email = "";
    // Web login, then the vault token used as the MUS password.
    public AuthFlow Auth { get; } = new();
    private readonly ILogger _logger;
    private string? _reconnectCharacter;
    private readonly string _host;
    private readonly int _port;
    private readonly HttpClient _http;
    private readonly RememberedLoginClient _rememberedLogin;
    private readonly ConcurrentQueue<(CancellationToken Token, MusMessage Message)> _incoming = new();
    private readonly ConcurrentQueue<(CancellationToken Token, string Reason)> _failures = new();
    // Dedicated parallel-login worker results, marshalled back to the frame loop to preserve UI-thread ownership.
    private readonly ConcurrentQueue<AuthResult> _authResults = new();
    private MusConnection? _conn;
    private Channel<MusMessage> _outgoing = Channel.CreateUnbounded<MusMessage>();
    public BootFlow Flow { get; private set; } = new("");
    // Set once the avatar boot sequence finishes; from then on inbound/outbound MUS messages are
    // delivered through this flow instead of being discarded after login.
    public WorldFlow? World { get; private set; }
    public BattleFlow? Battle { get; private set; }
    private string _password = "";
    private string _hirelings = "";
    private string _mailFlag = "";
    // Set while a respawn acknowledgement is still owed.
    private bool _awaitingBattleRespawn;

    public NetSession(string host, int port, string authBaseUrl, ICredentialVault? vault = null,
        HttpMessageHandler? httpHandler = null, ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
        _host = host;
        _port = port;
        _http = httpHandler == null ? new HttpClient() : new HttpClient(httpHandler);
        // A timeout surfaces as an exception, which RunAuth turns into status 0 with the generic
        // failure body.
        _http.Timeout = TimeSpan.FromSeconds(15);
        // The trailing slash makes relative paths append: a base ending in /api resolves
        // createCharacter to /api/createCharacter instead of replacing the last segment.
        _http.BaseAddress = new Uri(authBaseUrl.TrimEnd('/') + "/");
        _rememberedLogin = new RememberedLoginClient(_http, vault ?? new NativeCredentialVault());
    }

    // Starts a battle, replaying the boot inventory into it.
    public void EnterBattle(string worldMap, BattleTarget target)
    {
        Battle = new BattleFlow(
            Flow.UserName, worldMap, target, World?.Chat);

        if (Flow.Inventory.Length > 0)
            Battle.Handle("zInventory", "system.script", Flow.Inventory);

        SendAll(Battle.OnEnter());
    }

    // Watch: the same battle stream, joined as a spectator.
    public void WatchBattle(string worldMap, int mobSprite)
    {
        Battle = new BattleFlow(
            Flow.UserName, worldMap, mobSprite, World?.Chat);

        if (Flow.Inventory.Length > 0)
            Battle.Handle("zInventory", "system.script", Flow.Inventory);

        SendAll(Battle.OnWatch());
    }

    // Forget the battle, keeping any respawn acknowledgement it still owes.
    public void AbortBattle()
    {
        // OR-ed so a battle that owes nothing cannot clear an acknowledgement owed by an earlier
        // one.
        _awaitingBattleRespawn |= Battle?.AwaitingRespawn ?? false;
        Battle?.RestoreChatTab();
        Battle = null;
    }

    // Release the battle once it is over and its pending messages and animation have drained.
    public void CompleteBattleIfDrained()
    {
        if (Battle is { BattleOver: true, HasPending: false, ScriptedAnimationPlaying: false })
            AbortBattle();
    }

    // null while connecting; set once the connection thread fails.
    public string? Error { get; private set; }

    public bool Started { get; private set; }

    // Starts the MUS connection with the auth ticket.
    public void Start(string userName, string password)
    {
        // Started is cleared only by a connection failure or a reset, so repeated calls while
        // connected do nothing.
        if (Started) return;

        Started = true;
        Error = null;
        Disconnect.OnConnectionStarted();
        _password = password;
        // The previous channel was completed by a failure or reset and cannot be written to again.
        _outgoing = Channel.CreateUnbounded<MusMessage>();
        // Captured so the worker keeps writing to this start's channel even after _outgoing is
        // replaced by a later Start.
        var outgoing = _outgoing;
        _connectionCts?.Dispose();
        // Linked to _cts so Dispose also stops the socket, while cancelling only this source
        // leaves auth workers running.
        _connectionCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var connectionToken = _connectionCts.Token;
        Flow = new BootFlow(userName);

        Task.Run(() =>
        {
            try
            {
                // Connect → challenge (auto) → LogonRequest (sent here) → LogonReply (dispatched by
                // Pump).
                var connection = MusConnection.Connect(_host, _port, Blowfish.Default(), 5000);
                // A reset or failure during the blocking connect leaves this connection
                // unpublished, so _conn never points at a socket the session already abandoned.
                if (connectionToken.IsCancellationRequested)
                {
                    connection.Dispose();
                    return;
                }

                _conn = connection;
                _logger.LogInformation("MUS connected");
                connection.Send(LogonRequest.Build(userName, password, "faria"));

                MusConnectionWorker.RunAsync(
                    connection,
                    outgoing,
                    userName,
                    message => _incoming.Enqueue((connectionToken, message)),
                    reason => _failures.Enqueue((connectionToken, reason)),
                    connectionToken);
            }
            catch (Exception ex) when (!connectionToken.IsCancellationRequested)
            {
                _failures.Enqueue((connectionToken, MusConnectionWorker.DescribeFailure(ex)));
            }
        });
    }

    // Start the remembered-login request without blocking LoginScene construction. The synchronous native
    // vault read and HTTP request run on a worker; the frame loop applies the result through the existing
    // AuthFlow transition rules. Present an empty remembered state until the worker reports one.
    public void InitializeRememberedLogin(string email)
    {
        _email = email;
        Auth.BeginLogin();
        RunRememberedAuth(
            AuthResultKind.Restore,
            cancellationToken => _rememberedLogin.RestoreAsync(email, cancellationToken),
            restored => restored ?? new AuthHttpResult(-1, ""));
    }

    public void Login(string email, string password, bool remember = false)
    {
        // Ignored while a restore is still running or a previous sign-out still needs retrying.
        if (Auth.State == AuthState.Authenticating || SignOutNeedsRetry) return;

        SignedOut = false;
        _email = email;
        Auth.BeginLogin();
        RunRememberedAuth(
            AuthResultKind.Login,
            cancellationToken => _rememberedLogin.LoginAsync(email, password, remember, cancellationToken),
            result => result);
    }

    // Server-side logout first, then vault deletion. The state resets put the login screen into its
    // fade-in (SignedOut) before the worker is scheduled. Pump later clears SigningOut.
    public void SignOut()
    {
        if (SigningOut || Auth.State == AuthState.Authenticating) return;

        SigningOut = true;
        SignedOut = true;
        Auth.Reset();
        Auth.BeginLogin();

        // A signed-out client must not hold a live MUS session; the connection is disposed on the
        // worker ahead of the logout request.
        var connection = ResetConnection();
        if (connection != null)
            _logger.LogInformation("MUS disconnected: signed out");

        RunRememberedAuth(
            AuthResultKind.SignOut,
            async cancellationToken =>
            {
                // The socket is closed before the logout request goes out.
                connection?.Dispose();
                return await _rememberedLogin.SignOutAsync(cancellationToken).ConfigureAwait(false);
            },
            _ => new AuthHttpResult(-1, ""));
    }

    public void CreateCharacter(string name, string bodyModel, string head)
    {
        // Repeated submits while a create is in flight are ignored.
        if (Auth.State == AuthState.CreatePending) return;

        Auth.OnCreateSubmit();
        PostAuth(AuthResultKind.Create, "createCharacter", new { token = Auth.Token, name, bodyModel, head });
    }

    // Joins a detected character, reusing the login ticket.
    public void EnterWorld(CharacterSummary character)
    {
        Auth.Choose(character);
        // The web login token doubles as the MUS password.
        Start(character.Name, Auth.Token);
    }

    // All UI-facing auth state stays single-threaded: the worker returns only immutable values, and Pump
    // applies them through the existing AuthFlow transition rules on the frame loop.
    private void RunRememberedAuth<T>(
        AuthResultKind kind,
        Func<CancellationToken, Task<RememberedLoginResult<T>>> request,
        Func<T, AuthHttpResult> response)
    {
        RunAuth(kind, async cancellationToken =>
        {
            var result = await request(cancellationToken).ConfigureAwait(false);
            // On error the value is ignored and the result becomes status 0 with the generic
            // failure body, the same shape as a thrown exception.
            var http = result.Error == null
                ? response(result.Value!)
                : new AuthHttpResult(0, AuthFailureBody);
            return new AuthResult(kind, http.Status, http.Body, result.State);
        });
    }

    private void PostAuth<T>(AuthResultKind kind, string path, T body)
    {
        RunAuth(kind, async cancellationToken =>
        {
            var result = await AuthHttp.PostAsync(_http, path, body, cancellationToken).ConfigureAwait(false);
            return new AuthResult(kind, result.Status, result.Body);
        });
    }

    private void RunAuth(AuthResultKind kind, Func<CancellationToken, Task<AuthResult>> request)
    {
        // Read once on the calling thread, so the worker never reads _cts after Dispose has
        // released it.
        var cancellationToken = _cts.Token;
        Task.Run(async () =>
        {
            AuthResult result;
            try
            {
                result = await request(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // After Dispose no result is queued at all, not even a failure.
                if (cancellationToken.IsCancellationRequested) return;
                result = new AuthResult(kind, 0, AuthFailureBody);
            }

            if (!cancellationToken.IsCancellationRequested)
                _authResults.Enqueue(result);
        });
    }

    private readonly record struct AuthResult(
        AuthResultKind Kind,
        int Status,
        string Body,
        RememberedLoginState? RememberedState = null);

    private enum AuthResultKind
    {
        Login,
        Restore,
        SignOut,
        Create
    }

    // Must be called regularly on the game thread.
    public void Pump()
    {
        // Auth results finished on the workers are applied here, on the game thread.
        while (_authResults.TryDequeue(out var result))
        {
            _logger.LogInformation(
                "Authentication {Operation} result {Code}", result.Kind, result.Status);

            // A result without a remembered state leaves the previous status in place.
            if (result.RememberedState != null)
                _rememberedState = result.RememberedState;

            // A failed restore falls back to the login screen.
            if (result.Kind == AuthResultKind.SignOut)
            {
                // Cleared whatever the sign-out status was.
                SigningOut = false;
                Error = null;
                Auth.Reset();
            }
            else if (result.Kind == AuthResultKind.Restore && result.Status != 200)
            {
                Error = null;
                Auth.Reset();
            }
            else if (result.Kind is AuthResultKind.Login or AuthResultKind.Restore)
                Auth.OnLoginResult(result.Status, result.Body);
            else
                Auth.OnCreateResult(result.Status, result.Body);
        }

        // Reconnect continues only after the restore has finished and no connection is running.
        // Any outcome other than SelectingCharacter with the remembered character, including a failed
        // restore, returns to login.
        if (Disconnect.Reconnecting && Auth.State != AuthState.Authenticating && !Started)
        {
            var saved = Auth.Characters.FirstOrDefault(c => c.Name == _reconnectCharacter);
            if (Auth.State == AuthState.SelectingCharacter && saved != null)
                EnterWorld(saved);
            else
                ReturnToLogin();
        }

        while (_incoming.TryDequeue(out var queued))
        {
            var (token, msg) = queued;
            // Messages tagged with a cancelled token came from a connection that has since been
            // reset or failed, so they are dropped rather than applied to the new BootFlow.
            if (token.IsCancellationRequested) continue;
            if (msg.Subject == "fs3hsohshd") continue;

            if (msg.Subject == "Logon")
            {
                _logger.LogInformation(
                    "MUS login result {Code}",
                    msg.ErrorCode);

                if (msg.ErrorCode == 0)
                    SendAll(Flow.OnLogonAccepted());
                else
                {
                    // Capture the reconnect state before failing: a refused reconnect must not strand
                    // the player on the disconnect screen.
                    var reconnecting = Disconnect.Reconnecting;
                    ConnectionFailed($"logon refused (0x{msg.ErrorCode:x8})");
                    if (reconnecting)
                        ReturnToLogin();
                }
            }
            else if (msg.Subject == "zHirelings")
            {
                // Cached so it can be replayed into the world once boot finishes.
                _hirelings = MusMessageText.Text(msg);
                World?.Handle("zHirelings", msg.SenderId, _hirelings);
            }
            else if (msg.Subject == "zInventory")
            {
                var args = MusMessageText.Text(msg);
                Flow.Handle("zInventory", args);
                World?.Handle("zInventory", msg.SenderId, args);
                Battle?.Handle("zInventory", msg.SenderId, args);
            }
            else if (msg.Subject == "zCurrency")
            {
                var args = MusMessageText.Text(msg);
                Flow.Handle("zCurrency", args);
                World?.Handle("zCurrency", msg.SenderId, args);
            }
            else if (msg.Subject is "zCraft"
                or "zCraftResult")
            {
                var args = MusMessageText.Text(msg);
                Flow.Handle(msg.Subject, args);
                World?.Handle(msg.Subject, msg.SenderId, args);
            }
            else if (msg.Subject == "cGameTime")
            {
                var args = MusMessageText.Text(msg);
                Flow.Handle("cGameTime", args);
                World?.Handle("cGameTime", msg.SenderId, args);
            }
            else if (msg.Subject == "zStats")
            {
                Flow.Handle("zStats", MusMessageText.Text(msg));
                // The world receives the parsed stats from the boot flow rather than the raw text.
                World?.Handle("zStats", msg.SenderId, Flow.PlayerStats!);
            }
            else if (msg.Subject == "zQuests")
            {
                Flow.Handle("zQuests", MusMessageText.Text(msg));
                World?.Handle("zQuests", msg.SenderId, Flow.Quests!);
            }
            else if (msg.Subject == "zMailFlag")
            {
                _mailFlag = MusMessageText.Text(msg);
                World?.Handle("zMailFlag", msg.SenderId, _mailFlag);
            }
            else if (msg.Subject == "zPhase")
            {
                var args = MusMessageText.Text(msg);
                Flow.Handle("zPhase", args);
                World?.Handle("zPhase", msg.SenderId, args);
            }
            else if (msg.Subject == "reqtodef" && Battle == null)
            {
                // A defend request names the map and the mob: join that battle.
                var args = MusMessageText.Text(msg);
                // The last underscore splits the map from the mob, so "a_b_12" gives map "a_b" and
                // mob 12. An empty map or a non-numeric mob ignores the request.
                var underscore = args.LastIndexOf('_');
                if (underscore > 0 && int.TryParse(args[(underscore + 1)..], out var mob))
                    EnterBattle(args[..underscore], BattleTarget.Shared(mob));
            }
            else if (msg.Subject == "zBattlePresence" && World != null)
            {
                // Battle presence goes straight to the world.
                World.Handle(msg.Subject, msg.SenderId, MusMessageText.Text(msg));
            }
            else
            {
                // Every other message reaches the boot flow first, even after the world exists,
                // and its replies are sent.
                SendAll(Flow.Handle(msg.Subject, MusMessageText.Text(msg)));

                // The world is created once, and the message that completed boot is not also
                // passed to it, since the branches below are skipped.
                if (World == null && Flow is { State: BootState.InWorld, Character: { } c, Map: { } map })
                {
                    // Avatar boot finished: switch the session over to game-time chat/position handling.
                    // Windows come from the server window registry.
                    World = new WorldFlow(
                        Ui.ServerWindowCatalog.Registrations, Flow.UserName, c.Body, c.Head,
                        Flow.Alignment, map, c.X, c.Y, Flow.Geometry, Flow.GroundHirelings, Flow.Benches, Flow.MapNpcs);
                    World.Handle("zCurrency", "system.script", Flow.Currency);
                    World.Handle("zCraft", "system.script", Flow.Craft);
                    World.Handle("cGameTime", "system.script", Flow.GameTime);
                    World.Handle("zStats", "system.script", Flow.PlayerStats!);
                    if (Flow.Quests.Length > 0)
                        World.Handle("zQuests", "system.script", Flow.Quests);
                    // Replay every inventory update received during boot, in order.
                    foreach (var inventory in Flow.BootInventoryUpdates)
                        World.Handle("zInventory", "system.script", inventory);
                    if (_hirelings.Length > 0)
                        World.Handle("zHirelings", "system.script", _hirelings);
                    if (_mailFlag.Length > 0)
                        World.Handle("zMailFlag", "system.script", _mailFlag);
                    // Replay the stored phase snapshots.
                    foreach (var phase in Flow.PhaseSnapshots.Values)
                        World.Handle("zPhase", "system.script", phase);
                    SendAll(World.OnEnterWorld());
                }
                else if (msg.Subject == "RSPWNi" && World != null)
                {
                    // An owed respawn is acknowledged once the battle is gone.
                    if (_awaitingBattleRespawn)
                    {
                        Send(new OutgoingMessage("combat/respawn", "system.script", "X"));
                    }
                    else if (Battle != null)
                    {
                        SendAll(Battle.Handle(msg.Subject, msg.SenderId, MusMessageText.Text(msg)));
                        CompleteBattleIfDrained();
                    }
                    _awaitingBattleRespawn = false;
                }
                else if (Battle is { BattleOver: false })
                {
                    // Battle messages are answered within the same frame's pump.
                    World?.ObserveSpeech(msg.Subject, MusMessageText.Text(msg));
                    SendAll(Battle.Handle(msg.Subject, msg.SenderId, MusMessageText.Text(msg)));
                    CompleteBattleIfDrained();
                }
                else if (World != null)
                {
                    SendAll(World.Handle(msg.Subject, msg.SenderId, MusMessageText.Text(msg)));
                }
            }
        }

        // Failures are handled after messages, so messages queued before the drop are still
        // dispatched this frame.
        while (_failures.TryDequeue(out var failure))
            if (!failure.Token.IsCancellationRequested)
                ConnectionFailed(failure.Reason);

        // Reconnect completes once the world is restored rather than at logon acceptance.
        if (Disconnect.Reconnecting && World != null)
            Disconnect.OnWorldRestored();
    }

    public void SendCreate(string bodyHead, string characterClass)
    {
        Send(Flow.BuildCreateRequest(Flow.UserName, _password, bodyHead, characterClass));
    }

    public void Send(OutgoingMessage message)
    {
        // No MUS traffic after sign-out or a disconnect.
        if (SignedOut || Disconnect.Reason != null) return;

        // Writing to a completed channel fails, so messages sent between a reset and the next
        // Start are dropped.
        _outgoing.Writer.TryWrite(new MusMessage
        {
            Subject = message.Subject,
            SenderId = Flow.UserName,
            Recipients = [message.Recipient],
            Content = new LString(message.WireContent)
        });
    }

    public void Dispose()
    {
        // Cancelling first makes workers drop their results before the resources they use are
        // disposed; _cts itself goes last.
        _cts.Cancel();
        _rememberedLogin.Dispose();
        _connectionCts?.Dispose();
        _outgoing.Writer.TryComplete();
        if (_conn != null)
            _logger.LogInformation("MUS disconnected: client shutdown");
        _conn?.Dispose();
        _http.Dispose();
        _cts.Dispose();
    }

    private void ReturnToLogin()
    {
        Disconnect.ShowLogin();
        Auth.Reset();
    }

    private void ConnectionFailed(string reason)
    {
        // Only the first failure is acted on while a disconnect reason is set; later ones would
        // race to dispose the same connection.
        if (Disconnect.Reason != null) return;

        Error = reason;
        Disconnect.OnConnectionFailed(reason);
        Started = false;
        _connectionCts?.Cancel();
        _outgoing.Writer.TryComplete();
        var connection = _conn;
        _conn = null;
        // The dispose runs on a worker so the game thread never waits on socket shutdown.
        Task.Run(() =>
        {
            connection?.Dispose();
        });
        _logger.LogWarning("MUS disconnected: {Reason}", reason);
    }

    private MusConnection? ResetConnection()
    {
        // Cancelling first marks any messages or failures the old worker is still queuing as
        // stale, on top of the clears below.
        _connectionCts?.Cancel();

        var connection = _conn;
        _conn = null;
        Started = false;
        World = null;
        Battle = null;
        Flow = new BootFlow("");
        _password = "";
        _hirelings = "";
        _mailFlag = "";
        _awaitingBattleRespawn = false;
        _incoming.Clear();
        _failures.Clear();
        _outgoing.Writer.TryComplete();

        return connection;
    }
    public void Reconnect()
    {
        if (Disconnect.Reconnecting) return;

        // Remember the avatar so the restore/re-entry path selects it again.
        _reconnectCharacter = Auth.Chosen?.Name ?? (Flow.UserName.Length > 0 ? Flow.UserName : _reconnectCharacter);
        var connection = ResetConnection();
        _ = Task.Run(() =>
        {
            connection?.Dispose();
        });
        Disconnect.BeginReconnect();
        Auth.Reset();
        // Reconnecting repeats the remembered-login restore with the last email; Pump finishes it.
        InitializeRememberedLogin(_email);
    }

    public void SendAll(IReadOnlyList<OutgoingMessage> messages)
    {
        foreach (var message in messages)
            Send(message);
    }
}
