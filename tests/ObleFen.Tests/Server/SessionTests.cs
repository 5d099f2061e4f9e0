/*
 * Covers sign-in, character creation, remembered login and reconnection through NetSession against
 * a StandIn server. Replies arrive asynchronously, so each check polls AuthState, SigningOut or
 * the Disconnect state with StandIn.Until.
 */
using Xunit;
using ObleFen.Net.Session;

namespace ObleFen.Tests.Server;

public class SessionTests
{
    [Fact]
    public void WrongPasswordShowsTheServerError()
    {
        using var standIn = new StandIn();
        var session = standIn.Session();
        session.Login("hero@example.com", "nope");
        // A refused login ends in AuthFailed, with the server's error text as AuthError.
        StandIn.Until(session, () => session.Auth.State == AuthState.AuthFailed);
        Assert.Equal("Invalid email or password.", session.Auth.AuthError);
    }

    [Fact]
    public void CreatedCharacterJoinsTheRosterAndEntersTheWorld()
    {
        using var standIn = new StandIn();
        var session = standIn.Session();
        session.Login("new@example.com", "new");
        StandIn.Until(session, () => session.Auth.State == AuthState.SelectingCharacter);
        session.Auth.BeginCreate();
        session.CreateCharacter("Vera", "MaleGBod", "Head2");
        // The first name is already taken, so the state stays Creating with an error. The second
        // create returns to SelectingCharacter with the new character as the only one.
        StandIn.Until(session, () => session.Auth.CreationError != null);
        Assert.Equal(("Name already taken.", AuthState.Creating), (session.Auth.CreationError, session.Auth.State));

        session.CreateCharacter("Nova", "MaleGBod", "Head3");
        StandIn.Until(session, () => session.Auth.State == AuthState.SelectingCharacter);
        Assert.Equal("Nova", Assert.Single(session.Auth.Characters).Name);
        session.EnterWorld(session.Auth.Characters[0]);
        StandIn.Until(session, () => session.World != null);
    }

    [Fact]
    public void RememberedTokenSignsInByItselfUntilSignOut()
    {
        using var standIn = new StandIn();
        var vault = new MemoryVault();
        // Two sessions share one vault, acting as two starts of the client.
        var first = standIn.Session(vault);
        first.Login("hero@example.com", "hero", remember: true);
        StandIn.Until(first, () => first.Auth.State == AuthState.SelectingCharacter);
        Assert.True(vault.Secrets.ContainsKey("hero@example.com"));

        // The next start over the same vault.
        var next = standIn.Session(vault);
        // InitializeRememberedLogin needs no password: the token stored by the first session signs
        // in.
        next.InitializeRememberedLogin("hero@example.com");
        StandIn.Until(next, () => next.Auth.State == AuthState.SelectingCharacter);
        Assert.Equal("Hero", next.Auth.Characters[0].Name);

        next.SignOut();
        // Once SigningOut is false, the state is back at EnteringCredentials and the vault is
        // empty.
        StandIn.Until(next, () => !next.SigningOut);
        Assert.Equal(AuthState.EnteringCredentials, next.Auth.State);
        Assert.Empty(vault.Secrets);
    }

    [Fact]
    public void ReconnectAfterAServerRestartRestoresTheWorld()
    {
        using var standIn = new StandIn();
        var session = standIn.Session();
        session.Login("hero@example.com", "hero");
        StandIn.Until(session, () => session.Auth.State == AuthState.SelectingCharacter);
        session.EnterWorld(session.Auth.Characters[0]);
        StandIn.Until(session, () => session.World != null);

        // Disposing the server drops the connection. The session records a reason and blocks input
        // until it recovers.
        standIn.Server.Dispose();
        StandIn.Until(session, () => session.Disconnect.Reason != null);
        Assert.True(session.Disconnect.BlocksInput);

        // Reconnect is called only after Restart has brought the server back. The world is then
        // restored on the same map.
        standIn.Restart();
        session.Reconnect();
        StandIn.Until(session, () => session.Disconnect.Recovered);
        Assert.Equal("x5y5", session.World!.Map.MapId);
    }
}
