/*
 * Tests the AuthFlow state machine with status codes and JSON bodies. A login goes to character
 * select with a token and roster. Creating a character appends it and replaces the token. A
 * refused login moves to AuthFailed with the server's error or "login failed (status)". A refused
 * create stays on the form and keeps the old token.
 */
using ObleFen.Net.Session;
using Xunit;

namespace ObleFen.Tests.Net;

public sealed class AuthFlowTests
{
    [Fact]
    public void LoginThenCreateFillsTheRoster()
    {
        var auth = new AuthFlow();
        auth.BeginLogin();
        auth.OnLoginResult(200, """{"token":"t1","characters":[{"name":"Hero","body_model":"MaleGBod","head":"Head1"}]}""");
        Assert.Equal((AuthState.SelectingCharacter, "t1"), (auth.State, auth.Token));
        Assert.Equal(new CharacterSummary("Hero", "MaleGBod", "Head1"), Assert.Single(auth.Characters));

        auth.BeginCreate();
        auth.OnCreateSubmit();
        // The create reply brings a new token, and Vera is appended after the existing Hero.
        auth.OnCreateResult(200, """{"token":"t2","character":{"name":"Vera","body_model":"MaleGBod","head":"Head2"}}""");
        Assert.Equal((AuthState.SelectingCharacter, "t2"), (auth.State, auth.Token));
        Assert.Equal(["Hero", "Vera"], auth.Characters.Select(c => c.Name));
    }

    /// <summary>
    /// A 200 reply still fails when the body is not JSON or has no token, and the message then
    /// names the status.
    /// </summary>
    [Theory]
    [InlineData(401, """{"error":"Invalid email or password."}""", "Invalid email or password.")]
    [InlineData(200, "not json", "login failed (200)")]
    [InlineData(200, """{"characters":[]}""", "login failed (200)")]
    public void RefusedLoginShowsTheServerErrorOrTheStatus(int status, string body, string error)
    {
        var auth = new AuthFlow();
        auth.OnLoginResult(status, body);
        Assert.Equal((AuthState.AuthFailed, error), (auth.State, auth.AuthError));
    }

    /// <summary>
    /// A 409 shows the server's error text. A 200 whose character object is empty falls back to
    /// "create failed (status)".
    /// </summary>
    [Theory]
    [InlineData(409, """{"error":"Name already taken."}""", "Name already taken.")]
    [InlineData(200, """{"token":"t2","character":{}}""", "create failed (200)")]
    public void RefusedCreateStaysOnTheForm(int status, string body, string error)
    {
        var auth = new AuthFlow();
        // This login reply has a token but no characters array, so the roster starts empty.
        auth.OnLoginResult(200, """{"token":"t1"}""");
        auth.OnCreateSubmit();
        auth.OnCreateResult(status, body);
        Assert.Equal((AuthState.Creating, error, "t1"), (auth.State, auth.CreationError, auth.Token));
        Assert.Empty(auth.Characters);
    }
}
