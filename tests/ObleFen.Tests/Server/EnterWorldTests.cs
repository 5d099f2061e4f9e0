/*
 * Checks that signing in through StandIn.InWorld ends in the InWorld boot state on the map whose
 * id is x5y5.
 */
using Xunit;
using ObleFen.Net.Session;

namespace ObleFen.Tests.Server;

public class EnterWorldTests
{
    [Fact]
    public void SignInEntersTheTownMap()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        Assert.Equal(BootState.InWorld, session.Flow.State);
        Assert.Equal("x5y5", session.World!.Map.MapId);
    }
}
