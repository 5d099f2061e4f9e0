// Stand-in for the game's server: its two maps, written as the wire blobs the client parses.
// Positions are tile anchors in pixels: x = 16 + 32·col, y = 32·row.
using System.Text.Json;

namespace ObleFen.GameServer;

/// <param name="Exits">An exit object's 1-based slot → the map and the point it leads to.</param>
public sealed record StandInMap(string Id, string Name, int SpawnX, int SpawnY, string Mobs, string Objects,
    IReadOnlyDictionary<int, (string Map, int X, int Y)> Exits, string Npcs = "", string Benches = "", string GroundHirelings = "")
{
    public const int Cols = 17, Rows = 12;

    /// <summary>Spawn on tile (10,6): the Old Guide four tiles west, on tile (6,6), offers every NPC
    /// service within 3 tiles, so his banker is out of reach at the spawn; the squire two tiles east can be
    /// recruited, the rat stands south, the objects on row 4 (the sign clear of the guide's service
    /// buttons), the benches to the south and the exit (slot 4) on the east edge.</summary>
    public static readonly StandInMap Town = new("x5y5", "Town", 336, 192,
        Mobs: "Rat:336:224:40:40",
        Objects: "mailbox:144:128|sign:80:128|adventurebook:272:128|exit:528:192",
        Exits: new Dictionary<int, (string, int, int)> { [4] = ("x6y5", 48, 192) },
        Npcs: "Wizard:208:192:guide:Old Guide:dialogue,vendor,banker,market,quest_giver,quest_ender",
        Benches: "Blacksmith:144:320|Enhancement:400:320",
        GroundHirelings: "Squire:400:192:50:50");

    public static readonly StandInMap Fields = new("x6y5", "Fields", 48, 192,
        Mobs: "",
        Objects: "exit:16:192",
        Exits: new Dictionary<int, (string, int, int)> { [1] = ("x5y5", 496, 192) });

    public static readonly IReadOnlyDictionary<string, StandInMap> ById =
        new Dictionary<string, StandInMap> { [Town.Id] = Town, [Fields.Id] = Fields };

    /// <summary>zGeometry: one layer of grass, nothing blocked.</summary>
    public string Geometry { get; } = JsonSerializer.Serialize(new
    {
        cols = Cols,
        rows = Rows,
        layers = new[] { Enumerable.Repeat(Enumerable.Repeat("grass", Cols).ToArray(), Rows).ToArray() },
        collision = new { strict = Enumerable.Repeat(new bool[Cols], Rows).ToArray() },
    });

    /// <summary>The eleven-field MapFile blob; <paramref name="players"/> is field 9.</summary>
    public string MapFile(string players) => $"{Id}``````{Name}`{Mobs}`{Objects}`{players}`";
}
