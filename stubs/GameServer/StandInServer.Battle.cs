// Stand-in for the game's server: the Battle subjects. A battle is one character's
// party against one map mob on the map's own grid; the turn goes round the living cards in slot order.
using System.Text.Json;
using ObleFen.Net.Lingo;
using ObleFen.Net.Protocol;
using ObleFen.Net.Session;

namespace ObleFen.GameServer;

public sealed partial class StandInServer
{
    /// <summary>Map mobs beaten, by map and mob slot; MapFile leaves them out from then on.</summary>
    private readonly HashSet<(string Map, int Slot)> _slain = [];

    /// <summary>True when the subject is one of this area's.</summary>
    private bool Battle(Link link, Character self, string subject, string content)
    {
        List<(string Subject, string Text)> replies = [];
        (string Map, int Slot)? slain = null;
        lock (_gate)
            switch (subject)
            {
                case "combat/joinBattle":
                    // map_mob: a mob still standing on the character's map; anything else gets no battle.
                    var cut = content.LastIndexOf('_');
                    if (cut > 0 && content[..cut] == self.Map && int.TryParse(content[(cut + 1)..], out var mob)
                        && LiveMobs(StandInMap.ById[self.Map]).Split('|').ElementAtOrDefault(mob - 1) is { Length: > 0 } entry)
                    {
                        self.Fight = new Fight(self, mob, entry.Split(':'));
                        replies.Add(("BattleMap", $"^arena1_{mob}_{self.Map}"));
                    }
                    break;
                case "combat/battleArena" when self.Fight is { } fight:
                    replies.AddRange([("BattleArenaMap", $"{content}``````Arena````"), ("zGeometry", StandInMap.ById[fight.Map].Geometry),
                        ("BattleQueue", "BattleLoad^" + fight.Stats()), ("BattleQueue", $"Nxt^{fight.Active}:{fight.Moves}:1")]);
                    break;
                case "combat/battleClick" when self.Fight is { } fight:
                    // Cmd-col-row[-arg]^actionId
                    var hat = content.LastIndexOf('^');
                    var click = content[..Math.Max(hat, 0)].Split('-', 4);
                    var accepted = click.Length >= 3 && int.TryParse(click[1], out var col) && int.TryParse(click[2], out var row)
                        && fight.Act(self, click[0], col, row, click.ElementAtOrDefault(3) ?? "");
                    var won = fight.Cards.All(c => !c.Mob || c.Hp == 0);
                    // The action's frames play before its reply, which admits them under its revision.
                    replies.AddRange(fight.Ops.Select(op => ("BattleQueue", op)));
                    fight.Ops.Clear();
                    replies.Add(("zBattleAction", fight.Reply(content[(hat + 1)..], accepted ? "accepted" : "rejected", ++fight.Revision, won)));
                    if (accepted && click[0] == "Item") replies.Add(("zInventory", self.Items.Json()));
                    if (won)
                    {
                        slain = (fight.Map, fight.MobSlot);
                        // Each hireling of the party, all of whom fought, gains the mob's worth in experience.
                        foreach (var hireling in self.Hirelings) hireling.Xp += fight.Cards[0].MaxHp;
                        if (self.Slew(fight.Cards[0].Class)) replies.Add(("zQuests", QuestsJson(self, ActiveQuests(self))));
                        replies.AddRange([("zStats", StatsJson(self)), ("zHirelings", PartyJson(self.Hirelings))]);
                        _slain.Add(slain.Value);
                        self.Fight = null;
                    }
                    else if (fight.Cards.All(c => c.Mob || c.Hp == 0))
                    {
                        // Lost: the battle ends and the character wakes at the map's spawn.
                        var map = StandInMap.ById[fight.Map];
                        (self.X, self.Y, self.Fight) = (map.SpawnX, map.SpawnY, null);
                        replies.AddRange([("RSPWNi", "X"), ("nMp", $"{map.Id}-{map.SpawnX}-{map.SpawnY}")]);
                    }
                    break;
                case "combat/battleActionState" when self.Fight is { } fight:
                    replies.Add(("zBattleAction", fight.Reply(content, "state", fight.Revision)));
                    break;
                case "combat/flee" when self.Fight is { Fled: true }:
                    self.Fight = null;
                    replies.Add(("RSPWNi", "X"));
                    break;
                case "combat/battleArena" or "combat/battleClick" or "combat/battleActionState" or "combat/flee" or "combat/respawn":
                    break;
                default:
                    return false;
            }
        foreach (var (reply, text) in replies) Push(link, reply, text);
        // The map is told the mob is gone.
        if (slain is { } gone)
            Relay("system.script", "@" + gone.Map, new MusMessage { Subject = "SprKi", Content = new LString($"{gone.Slot}") });
        return true;
    }

    /// <summary>The map's mobs blob with the beaten ones blanked, so every other mob keeps its slot.
    /// Called under the lock.</summary>
    private string LiveMobs(StandInMap map) =>
        string.Join('|', map.Mobs.Split('|').Select((mob, i) => _slain.Contains((map.Id, i + 1)) ? "" : mob));

    /// <summary>The zStats payload. Called under the lock.</summary>
    private static string StatsJson(Character self) => JsonSerializer.Serialize(new
    {
        mob_kills = self.Kills.Values.Sum(), by_mob = self.Kills.Select(k => new { mob = k.Key, kills = k.Value }),
    });
}

sealed partial class Character
{
    /// <summary>The battle the character is in; null in the world.</summary>
    public Fight? Fight { get; set; }
}

/// <summary>One combatant. Col/Row are 1-based arena cells; the mob is the only card owned by "Computer".</summary>
sealed class Card(int slot, string @class, string name, int level, int hp, int sp, int strength, int defense, string owner, int col, int row, char dir)
{
    public int Slot { get; } = slot;
    public string Class { get; } = @class;
    public int Level { get; } = level;
    public int MaxHp { get; } = hp;
    public int Hp { get; set; } = hp;
    public int MaxSp { get; } = sp;
    public int Sp { get; set; } = sp;
    public int Strength { get; } = strength;
    public int Defense { get; } = defense;
    public string Owner { get; } = owner;
    public bool Mob => Owner == "Computer";
    public int Col { get; set; } = col;
    public int Row { get; set; } = row;
    public int X => Col * 32 - 16;
    public int Y => Row * 32 - 32;
    public char Dir { get; set; } = dir;
    /// <summary>Learned skills by name, with their levels.</summary>
    public IReadOnlyDictionary<string, int> Skills { get; init; } = new Dictionary<string, int>();
    /// <summary>Set by Defend: damage taken is halved until the card's next turn.</summary>
    public bool Guarding { get; set; }

    /// <summary>The ':'-separated record of ObleFen.Net/src/Session/Combatant.cs, at pixel x = 32·col − 16, y = 32·row − 32.</summary>
    public string Wire() => $"{Class}:{name}:{Level}:{Hp}:{MaxHp}:{Sp}:{MaxSp}:0:0:{Strength}:10:10:::::::{(Guarding ? "Guard" : "")}"
        + $":{Owner}:{Defense}:{X}:{Y}:*::{Defense}:{Dir}:";

    public int Distance(int col, int row) => Math.Abs(Col - col) + Math.Abs(Row - row);

    public void Face(int col, int row) =>
        Dir = Math.Abs(col - Col) >= Math.Abs(row - Row) ? col > Col ? 'E' : 'W' : row > Row ? 'S' : 'N';
}

/// <summary>The party (slot 14 the character, owner of every party card) left of the mob (slot 1). Moves
/// are one cell each, three a turn; attacks reach one cell; the rest ends the turn.</summary>
sealed class Fight(Character self, int mobSlot, string[] mob)
{
    public const int MovesPerTurn = 3, SkillHeal = 10;
    /// <summary>Number codes of ObleFen.Net/src/Session/BattleNumberPalette.cs: healing, and SP restored.</summary>
    private const int HealCode = 'S', SpRestoreCode = 'K';

    public string Map { get; } = self.Map;
    public int MobSlot { get; } = mobSlot;
    /// <summary>The mob from its map entry name:x:y:hp:maxHp; the character (hp and sp as its boot blob says)
    /// with its hirelings above and below it (stats: hp at 0, strength at 1, defense at 4).</summary>
    public List<Card> Cards { get; } =
    [
        new(1, mob[0], mob[0], 1, int.Parse(mob[4]), 0, 6, 2, "Computer", 10, 6, 'W') { Hp = int.Parse(mob[3]) },
        new(BattleState.FirstPartySlot, self.Body, self.Name, 1, 20, 10, 12, 4, self.Name, 7, 6, 'E'),
        .. self.Hirelings.Select((h, i) => new Card(BattleState.FirstPartySlot + 1 + i, h.Class, h.Name, h.Level, h.Stats[0], h.SpMax,
            h.Stats[1], h.Stats[4], self.Name, 7, i % 2 == 0 ? 5 - i / 2 : 7 + i / 2, 'E') { Skills = h.Skills }),
    ];
    /// <summary>BattleQueue ops (ObleFen.Net/src/Session/BattleOp.cs) of what happened since the last reply.</summary>
    public List<string> Ops { get; } = [];
    public int Active { get; private set; } = BattleState.FirstPartySlot;
    public int Moves { get; private set; } = MovesPerTurn;
    public long Revision { get; set; }
    public bool Fled { get; private set; }

    /// <summary>Card n in slot n.</summary>
    public string Stats() => string.Join('|', Enumerable.Range(1, Cards.Max(c => c.Slot))
        .Select(slot => Cards.FirstOrDefault(c => c.Slot == slot)?.Wire() ?? ""));

    public string Reply(string id, string status, long revision, bool ended = false) => JsonSerializer.Serialize(new
    {
        id, status, revision, slot = Active, moves = Moves, range = 1, stats = Stats(), flee = Fled, ended,
    });

    private Card? LivingAt(int col, int row) => Cards.FirstOrDefault(c => c.Hp > 0 && c.Col == col && c.Row == row);

    /// <summary>One action of the active card, which must be the character's; false when refused.</summary>
    public bool Act(Character self, string command, int col, int row, string arg)
    {
        if (Fled || Cards.FirstOrDefault(c => c.Slot == Active && c.Owner == self.Name) is not { } actor) return false;
        var target = LivingAt(col, row);
        switch (command)
        {
            case "Move":
                if (Moves == 0 || actor.Distance(col, row) != 1 || target != null
                    || col < 1 || row < 1 || col > StandInMap.Cols || row > StandInMap.Rows) return false;
                actor.Face(col, row);
                (actor.Col, actor.Row) = (col, row);
                Moves--;
                return true;
            case "Attack" when target is { Mob: true } && actor.Distance(col, row) == 1:
                Ops.Add($"Act^{actor.Slot}");
                Hit(actor, target, 1);
                break;
            // A learned active skill of the card's class kit: one against a foe strikes twice as hard, any
            // other heals the ally at the cell.
            case "Skill" when actor.Skills.GetValueOrDefault(arg) > 0 && HirelingSkills.Kit(actor.Class)
                .FirstOrDefault(s => s.Name == arg && s.Kind == SkillKind.Active && actor.Level >= s.UnlockLevel) is { } skill
                && target != null && target.Mob == skill.RequiresEnemy:
                Ops.Add($"Act^{actor.Slot}");
                if (target.Mob) Hit(actor, target, 2, arg);
                else
                {
                    var healed = Math.Min(target.MaxHp - target.Hp, SkillHeal);
                    target.Hp += healed;
                    Ops.Add($"Mgc^{arg}|{target.Col}|{target.Row}|{actor.Slot}|{target.Slot}:{healed}:{HealCode}");
                    Changed(target);
                }
                break;
            case "Item" when int.TryParse(arg, out var slot) && self.Items.Slots.TryGetValue(slot, out var held)
                && StandInItems.Def(held.Item) is { Category: "consumable" } item && target is { Mob: false }:
                if (held.Count == 1) self.Items.Slots.Remove(slot);
                else self.Items.Slots[slot] = (held.Item, held.Count - 1);
                var restoresSp = item.EffectKind == "sp_restore";
                var before = restoresSp ? target.Sp : target.Hp;
                if (item.EffectKind == "hp_restore") target.Hp = Math.Min(target.MaxHp, target.Hp + item.EffectAmount);
                if (item.EffectKind == "sp_restore") target.Sp = Math.Min(target.MaxSp, target.Sp + item.EffectAmount);
                Ops.Add($"Act^{actor.Slot}");
                Ops.Add($"FloatNumber^{target.Slot}|{(restoresSp ? target.Sp : target.Hp) - before}|{(restoresSp ? SpRestoreCode : HealCode)}");
                Changed(target);
                break;
            case "Defend":
                actor.Guarding = true;
                Ops.Add($"Act^{actor.Slot}");
                Changed(actor);
                break;
            case "Flee":
                Fled = true;
                return true;
            default:
                return false;
        }
        EndTurn();
        return true;
    }

    /// <summary>A strike, or with <paramref name="skill"/> a striking skill; a target brought to 0 is dead.</summary>
    private void Hit(Card attacker, Card target, int times, string? skill = null)
    {
        attacker.Face(target.Col, target.Row);
        var damage = Math.Max(1, attacker.Strength - target.Defense) * times;
        if (target.Guarding) damage = (damage + 1) / 2;
        target.Hp = Math.Max(0, target.Hp - damage);
        Ops.Add(skill == null
            ? $"Dmg^{target.Slot}:{damage}:{attacker.X}:{attacker.Y}:{target.X}:{target.Y}:{(target.Hp == 0 ? "DEAD" : "")}:{target.Slot}:{target.Owner}"
            : $"Mgc^{skill}|{target.Col}|{target.Row}|{attacker.Slot}|{target.Slot}:{damage}:0");
        Changed(target);
        if (target.Hp == 0) Ops.Add($"Ded^{target.Slot}");
    }

    /// <summary>The card as it now stands.</summary>
    private void Changed(Card card) => Ops.Add($"Upd^{card.Wire()}|{card.Slot}");

    /// <summary>The next living card in slot order takes the turn; the mob walks up to the nearest party
    /// card and strikes it, until a party card's turn comes or one side is down.</summary>
    private void EndTurn()
    {
        while (Cards.Any(c => c.Mob && c.Hp > 0) && Cards.Any(c => !c.Mob && c.Hp > 0))
        {
            var next = Cards.Where(c => c.Hp > 0).OrderBy(c => c.Slot <= Active).ThenBy(c => c.Slot).First();
            (Active, Moves, next.Guarding) = (next.Slot, MovesPerTurn, false);
            if (!next.Mob) return;
            Ops.Add($"Act^{next.Slot}");
            var prey = Cards.Where(c => !c.Mob && c.Hp > 0).MinBy(c => c.Distance(next.Col, next.Row))!;
            for (var step = 0; step < MovesPerTurn && prey.Distance(next.Col, next.Row) > 1; step++)
            {
                var (col, row) = new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.Select(d => (next.Col + d.Item1, next.Row + d.Item2))
                    .Where(c => c.Item1 is >= 1 and <= StandInMap.Cols && c.Item2 is >= 1 and <= StandInMap.Rows && LivingAt(c.Item1, c.Item2) == null)
                    .MinBy(c => prey.Distance(c.Item1, c.Item2));
                if (col == 0 || prey.Distance(col, row) >= prey.Distance(next.Col, next.Row)) break;
                next.Face(col, row);
                (next.Col, next.Row) = (col, row);
                Ops.Add($"BattleMove^{next.Slot}:{next.X}:{next.Y}:{next.Dir}");
            }
            if (prey.Distance(next.Col, next.Row) == 1) Hit(next, prey, 1);
        }
    }
}
