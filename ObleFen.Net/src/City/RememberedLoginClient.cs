using System.Net.Http;
using System.Text.Json;
using ObleFen.Net.Session;

namespace ObleFen.Net.City;

/// <summary>
/// "Remember me" sign-in: the HTTP <c>login</c>, <c>restore</c> and <c>logout</c> calls, with the
/// token kept in the credential vault between runs. Calls run one at a time; the email and token of
/// the last sign-in are what SignOutAsync logs out. An HTTP refusal is a value (AuthFlow reads it);
/// Error is set only when the vault fails.
/// </summary>
public sealed class RememberedLoginClient(HttpClient http, ICredentialVault vault) : IDisposable
{
    private const string VaultUnavailable = "Remember me is unavailable: no credential vault.";

    private readonly AsyncOperationGate _gate = new();
    private string _email = "";
    private string _token = "";
    private bool _signOutPending;

    /// <summary>Signs in with the token remembered for the email, else (a reconnect) with the token of
    /// this run's sign-in to that email; a null value when there is neither.</summary>
    public Task<RememberedLoginResult<AuthHttpResult?>> RestoreAsync(string email, CancellationToken cancellationToken) =>
        Run<AuthHttpResult?>(async available =>
        {
            var remembered = available && email.Length > 0 ? vault.Read(email) : null;
            var token = string.IsNullOrEmpty(remembered) ? email.Length > 0 && email == _email ? _token : "" : remembered;
            if (token.Length == 0) return null;
            var result = await AuthHttp.PostAsync(http, "restore", new { email, token }, cancellationToken).ConfigureAwait(false);
            // A refused token is forgotten; an unreachable server keeps it for the next try.
            if (result.Status is 401 or 403) vault.Delete(email);
            else SignedIn(email, result, remember: !string.IsNullOrEmpty(remembered), available);
            return result;
        }, cancellationToken);

    public Task<RememberedLoginResult<AuthHttpResult>> LoginAsync(
        string email, string password, bool remember, CancellationToken cancellationToken) =>
        Run(async available =>
        {
            var result = await AuthHttp.PostAsync(http, "login", new { email, password, remember }, cancellationToken).ConfigureAwait(false);
            SignedIn(email, result, remember, available);
            return result;
        }, cancellationToken);

    /// <summary>Logs the last sign-in out on the server, then forgets its remembered token. A refused
    /// or unreachable logout keeps everything and reports SignOutPending for a retry.</summary>
    public Task<RememberedLoginResult<AuthHttpResult>> SignOutAsync(CancellationToken cancellationToken) =>
        Run(async available =>
        {
            var result = _token.Length == 0 ? new AuthHttpResult(200, "")
                : await AuthHttp.PostAsync(http, "logout", new { token = _token }, cancellationToken).ConfigureAwait(false);
            _signOutPending = result.Status is < 200 or > 299;
            if (_signOutPending) return result;
            if (available && _email.Length > 0) vault.Delete(_email);
            (_email, _token) = ("", "");
            return result;
        }, cancellationToken);

    public void Dispose() => _gate.Dispose();

    /// <summary>A successful sign-in becomes the one SignOutAsync ends; its token is remembered, or
    /// an earlier remembered one forgotten when the player no longer asks for it.</summary>
    private void SignedIn(string email, AuthHttpResult result, bool remember, bool available)
    {
        if (result.Status != 200 || TokenOf(result.Body) is not { Length: > 0 } token) return;
        (_email, _token) = (email, token);
        if (!available) return;
        if (remember) vault.Write(email, token);
        else vault.Delete(email);
    }

    private Task<RememberedLoginResult<T>> Run<T>(Func<bool, Task<T>> operation, CancellationToken cancellationToken) =>
        _gate.RunAsync(async () =>
        {
            var available = false;
            try
            {
                available = vault.CheckAvailability();
                var value = await operation(available).ConfigureAwait(false);
                return new RememberedLoginResult<T>(value, null, StateFor(available));
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                return new RememberedLoginResult<T>(default, error.Message, StateFor(available));
            }
        }, cancellationToken);

    private RememberedLoginState StateFor(bool available) =>
        new(available, _signOutPending, available ? null : VaultUnavailable);

    private static string? TokenOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("token", out var token)
                && token.ValueKind == JsonValueKind.String ? token.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
