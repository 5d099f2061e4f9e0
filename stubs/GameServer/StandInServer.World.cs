// Stand-in for the game's server: the World subjects: the move queue, walking off
// the grid into the neighbouring map, chat, signs and NPC dialogue.
using ObleFen.Net.Lingo;
using ObleFen.Net.Protocol;
using ObleFen.Net.Wire;

namespace ObleFen.GameServer;

public sealed partial class StandInServer
{
    /// <summary>How long world/moveQueue glides gather before their map's ServerQueue goes out.</summary>
    private const int MoveQueueMilliseconds = 100;
    /// <summary>Sign texts by the file a sign names (map-slot.txt).</summary>
    private static readonly Dictionary<string, string> Signs = new(StringComparer.Ordinal)
    {
        ["x5y5-2.txt"] = "Town. The Fields lie east.",
    };
    /// <summary>What an NPC says when asked for dialogue, by its name in MapNpcs.</summary>
    private static readonly Dictionary<string, string> Dialogue = new(StringComparer.Ordinal)
    {
        ["guide"] = "Welcome to town. Mind the rat south of the square.",
    };
    /// <summary>Map → glides not yet sent in a ServerQueue.</summary>
    private readonly Dictionary<string, List<string>> _moveQueues = new(StringComparer.Ordinal);

    /// <summary>True when the subject is one of this area's.</summary>
    private bool World(Link link, Character self, string subject, string content)
    {
        List<(Link To, string Subject, string Text)> replies = [];
        string? group = null, flush = null;
        lock (_gate)
        {
            switch (subject)
            {
                // map*name:oldCol:oldRow:newCol:newRow:M, only for oneself on one's own map.
                case "world/moveQueue":
                    if (content.StartsWith(self.Map + "*", StringComparison.Ordinal) && MoveWire.ParseStep(content)?.Name == self.Name)
                    {
                        if (!_moveQueues.TryGetValue(self.Map, out var queue)) flush = self.Map;
                        (queue ??= _moveQueues[self.Map] = []).Add(content[(self.Map.Length + 1)..]);
                    }
                    break;
                // X:dir:x:y. One tile on from where the server has the player: off the grid into the
                // neighbouring map (x5y5 east → x6y5), or a correction back to that spot.
                case "world/sideExit":
                    var (dx, dy) = content.Split(':').ElementAtOrDefault(1) switch
                    {
                        "E" => (1, 0), "W" => (-1, 0), "N" => (0, -1), "S" => (0, 1), _ => (0, 0),
                    };
                    var (col, row) = ((self.X - 16) / 32 + dx, self.Y / 32 + dy);
                    var y = self.Map.IndexOf('y');
                    StandInMap? next = null;
                    if ((col is < 0 or >= StandInMap.Cols || row is < 0 or >= StandInMap.Rows)
                        && int.TryParse(self.Map[1..y], out var mapX) && int.TryParse(self.Map[(y + 1)..], out var mapY))
                        StandInMap.ById.TryGetValue($"x{mapX + dx}y{mapY + dy}", out next);
                    if (next == null) replies.Add((link, "nMp", $"{self.Map}-{self.X}-{self.Y}"));
                    else replies.AddRange(Arrive(self, next, (col + StandInMap.Cols) % StandInMap.Cols * 32 + 16,
                        (row + StandInMap.Rows) % StandInMap.Rows * 32).Select(r => (link, r.Subject, r.Text)));
                    break;
                case "chat/say":
                    group = "@" + self.Map;
                    break;
                // name~msg to a player online, any case of the name.
                case "chat/pm":
                    var (name, text) = content.Split('~', 2) is [var n, var t] ? (n, t) : (content, "");
                    if (_online.Values.FirstOrDefault(l => l.Character!.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is not { } to)
                        replies.Add((link, "sqa", $"{name} is not online."));
                    else
                    {
                        replies.Add((to, "Broadcast", $"133<> {self.Name} tells you \"{text}\""));
                        replies.Add((link, "Broadcast", $"1<* You tell {to.Character!.Name} \"{text}\""));
                    }
                    break;
                case "world/clickSign":
                    replies.Add((link, "SignText", Signs.GetValueOrDefault(content, "")));
                    break;
                // map-slot-dialogue of an NPC on the player's map; other kinds belong to other areas.
                case "world/openService" when content.EndsWith("-dialogue", StringComparison.Ordinal):
                    var instance = content[..^"-dialogue".Length];
                    var dash = instance.LastIndexOf('-');
                    if (dash > 0 && instance[..dash] == self.Map && int.TryParse(instance[(dash + 1)..], out var slot)
                        && MapNpcsBlob.Parse(StandInMap.ById[self.Map].Npcs).FirstOrDefault(m => m.Slot == slot) is { } npc
                        && Dialogue.TryGetValue(npc.Name, out var line))
                        replies.Add((link, "NPCText", $"{npc.DisplayName} says \"{line}\""));
                    break;
                default:
                    return false;
            }
        }
        foreach (var (to, reply, text) in replies) Push(to, reply, text);
        if (group != null) Relay("system.script", group, new MusMessage { Subject = "Broadcast", Content = new LString($"255<{self.Name} says \"{content}\"") });
        if (flush != null) _ = Task.Delay(MoveQueueMilliseconds).ContinueWith(_ => FlushMoves(flush));
        return true;
    }

    /// <summary>Tells everyone online that a character entered the world, in a Broadcast that is not speech
    /// (the Global tab), and the other members of its guild online in a GLDCHT line (the Guild tab).</summary>
    private void Announce(Character self)
    {
        List<(Link To, string Subject, string Text)> lines;
        lock (_gate)
        {
            var guild = GuildOf(self);
            lines =
            [
                .. _online.Values.Select(l => (l, "Broadcast", $"{self.Name} has entered the world.")),
                .. _online.Values.Where(l => l.Character != self && guild?.Members.ContainsKey(l.Character!.Name) == true)
                    .Select(l => (l, "GLDCHT", $"{self.Name} is online.")),
            ];
        }
        foreach (var (to, subject, text) in lines) Push(to, subject, text);
    }

    /// <summary>Puts the player on a map: nMp, then the new map. Called under the lock.</summary>
    private List<(string Subject, string Text)> Arrive(Character self, StandInMap map, int x, int y)
    {
        (self.Map, self.X, self.Y) = (map.Id, x, y);
        return [("nMp", $"{map.Id}-{x}-{y}"), ("MapFile2", MapFile(self, map)), .. MapParts(map)];
    }

    /// <summary>The glides a map gathered, oldest first, as one ServerQueue to its group.</summary>
    private void FlushMoves(string map)
    {
        List<string>? queue;
        lock (_gate) _moveQueues.Remove(map, out queue);
        Relay("system.script", "@" + map, new MusMessage { Subject = "ServerQueue", Content = new LString(string.Join('/', queue!)) });
    }
}
