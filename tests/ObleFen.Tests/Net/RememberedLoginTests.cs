/*
 * Tests RememberedLoginClient against a small HTTP server on loopback that issues a token at login
 * and rotates it on restore. MemoryVault holds the remembered token for each email. Every test
 * gets a new server, vault and HttpClient from the constructor, and Dispose releases them. The
 * server records each call's path and JSON body, so the tests can check which token the client
 * actually sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ObleFen.Net.City;
using ObleFen.Net.Session;
using ObleFen.Tests.Server;
using Xunit;

namespace ObleFen.Tests.Net;

public sealed class RememberedLoginTests : IDisposable
{
    private readonly AuthServer _server = new();
    private readonly MemoryVault _vault = new();
    private readonly HttpClient _http;

    /// <summary>
    /// The HttpClient is given the server's base address, so the client's relative paths reach this
    /// server.
    /// </summary>
    public RememberedLoginTests() => _http = new HttpClient { BaseAddress = _server.BaseAddress };

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task RememberedTokenSignsInAgainUntilSignOut()
    {
        using (var first = new RememberedLoginClient(_http, _vault))
        {
            var login = await first.LoginAsync("a@b.c", "pw", remember: true, default);
            Assert.Equal((200, true), (login.Value.Status, login.State.CanRemember));
        }
        // Leaving the first client's using block must not clear the remembered token: the vault
        // still holds it under the email.
        Assert.Equal("tok1", _vault.Secrets["a@b.c"]);

        // The next start: a new client over the same vault.
        using var next = new RememberedLoginClient(_http, _vault);
        // A new client over the same vault restores with the stored tok1. The server answers with
        // tok2, and tok2 must replace tok1 in the vault.
        var restored = await next.RestoreAsync("a@b.c", default);
        Assert.Equal(200, restored.Value!.Value.Status);
        Assert.Equal("tok1", _server.Calls[^1].Body.GetProperty("token").GetString());
        Assert.Equal("tok2", _vault.Secrets["a@b.c"]);

        var signOut = await next.SignOutAsync(default);
        Assert.Equal(("logout", "tok2"), (_server.Calls[^1].Path, _server.Calls[^1].Body.GetProperty("token").GetString()));
        // Once the server accepts the logout, SignOutPending is cleared and the vault is emptied.
        // RestoreAsync then has no token to send and returns a null Value.
        Assert.False(signOut.State.SignOutPending);
        Assert.Empty(_vault.Secrets);
        Assert.Null((await next.RestoreAsync("a@b.c", default)).Value);
    }

    [Fact]
    public async Task RefusedSignOutKeepsTheTokenForARetry()
    {
        using var client = new RememberedLoginClient(_http, _vault);
        await client.LoginAsync("a@b.c", "pw", remember: true, default);
        // A 500 from logout leaves SignOutPending set and keeps tok1 in the vault, so a later
        // SignOutAsync can retry with the same token.
        _server.LogoutStatus = 500;
        Assert.True((await client.SignOutAsync(default)).State.SignOutPending);
        Assert.Equal("tok1", _vault.Secrets["a@b.c"]);

        _server.LogoutStatus = 200;
        Assert.False((await client.SignOutAsync(default)).State.SignOutPending);
        Assert.Empty(_vault.Secrets);
    }

    /// <summary>The sign-in server on 127.0.0.1: login issues tok1, a restore with tok1 rotates it to tok2.</summary>
    private sealed class AuthServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public Uri BaseAddress { get; }
        public List<(string Path, JsonElement Body)> Calls { get; } = [];
        public int LogoutStatus { get; set; } = 200;

        public AuthServer()
        {
            // A TcpListener briefly started on port 0 supplies a free port number, which is then
            // used for the HttpListener's prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(BaseAddress.ToString());
            _listener.Start();
            // Serve runs unawaited in the background and handles one request at a time until the
            // listener closes.
            _ = Serve();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose has closed the listener, and returning here
                // is what ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                // Every request must carry a JSON body. Clone detaches the root element from the
                // parsed document, so the recorded body stays readable later.
                var body = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone();
                var path = context.Request.Url!.AbsolutePath.Trim('/');
                Calls.Add((path, body));
                // Only tok1 is accepted for restore, so a restore with tok2 or any other token
                // falls through to the 401 with error text, as do unknown paths.
                var (status, reply) = path switch
                {
                    "login" => (200, """{"token":"tok1","characters":[]}"""),
                    "restore" when body.GetProperty("token").GetString() == "tok1" => (200, """{"token":"tok2","characters":[]}"""),
                    "logout" => (LogoutStatus, "{}"),
                    _ => (401, """{"error":"Invalid email or password."}"""),
                };
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
