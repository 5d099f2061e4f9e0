using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ObleFen.Net.Session;

// One-shot HTTP status + raw body outcome. The body is decoded by `AuthFlow`, not here, so the
// transport stays transport-shaped.
public readonly record struct AuthHttpResult(int Status, string Body);

// The launcher's HTTP seam: a one-shot JSON POST with a real status line. An unreachable server
// is reported as status 0 with an error body.
public static class AuthHttp
{
    public static async Task<AuthHttpResult> PostAsync<T>(
        HttpClient http, string path, T body, CancellationToken cancellationToken)
    {
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // Non-success statuses do not throw here; the status and body are passed through
            // unchanged.
            using var response = await http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new AuthHttpResult((int)response.StatusCode, text);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Uses the same {"error": ...} shape that AuthFlow.ParseError reads.
            return new AuthHttpResult(0, """{"error":"Unable to reach the login server"}""");
        }
    }
}
