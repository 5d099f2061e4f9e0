// Stand-in for the game's server: the World subjects of PROTOCOL.md §3c-3d.
namespace ObleFen.GameServer;

public sealed partial class StandInServer
{
    /// <summary>True when the subject is one of this area's.</summary>
    private bool World(Link link, Character self, string subject, string content) => false;
}
