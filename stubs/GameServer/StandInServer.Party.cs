// Stand-in for the game's server: the Party subjects (quests, hirelings, the
// adventure book, skill books fed to a hireling).
using System.Globalization;
using System.Text.Json;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.GameServer;

/// <summary>A quest the Old Guide gives, with one objective: kill (one Target slain), deliver (one Target
/// carried, handed over) or talk (met by accepting it). A reward of choice group above 0 is one of that
/// group's picks.</summary>
sealed record StandInQuest(string Name, string Title, string Kind, string Target, string Offer, string Journal,
    params (string Kind, string Payload, int Group)[] Rewards)
{
    public const string Giver = "Old Guide";

    public static readonly IReadOnlyList<StandInQuest> All =
    [
        new("rats_cellar", "Rats in the Cellar", "kill", "Rat", "A rat got into my cellar. Please deal with it.",
            "Kill the rat south of the square.", ("gold", "50", 0), ("item", "Iron Sword/1", 1), ("item", "Leather Armor/1", 1)),
        new("rat_tails", "Rat Tails", "deliver", "Rat Tail", "Bring me a rat tail for my potions.",
            "Bring a Rat Tail to the Old Guide.", ("gold", "20", 0), ("item", "Healing Potion/2", 0)),
        new("greet_guide", "Greet the Guide", "talk", "Old Guide", "Say hello and take something for the road.",
            "Speak with the Old Guide.", ("gold", "10", 0), ("item", "Book of Cleave/1", 1), ("item", "Mana Draught/2", 1)),
    ];
}

/// <summary>A hireling of a party or an adventure-book box. Stats: hp, strength, intelligence, aim,
/// defense, magic defense, evasion.</summary>
sealed class Hired(string @class, string name, int level, int spMax, params int[] stats)
{
    public string Class { get; } = @class;
    public string Name { get; } = name;
    public int Level { get; } = level;
    public int SpMax { get; } = spMax;
    public int[] Stats { get; } = stats;
    public int Hp { get; set; } = stats[0];
    public int Xp { get; set; }
    /// <summary>Worn items by column: weapon, shield, helm, armor, boots, misc.</summary>
    public string[] Equip { get; } = ["", "", "", "", "", ""];
    /// <summary>Skill levels by kit name; an unlocked skill not listed is not learned yet (level 0).</summary>
    public Dictionary<string, int> Skills { get; } = [];

    /// <summary>The Knight each party starts with (Cleave unlocked but not learned), or a recruit, named as its
    /// ground hireling is labelled: by its class.</summary>
    public static Hired Of(string @class)
    {
        if (@class != "Knight") return new(@class, @class, 1, 0, 50, 10, 4, 8, 10, 4, 2) { Skills = { ["Bandage"] = 1 } };
        var knight = new Hired("Knight", "Aldric", 10, 40, 100, 18, 6, 10, 18, 8, 0) { Skills = { ["Shield Bash"] = 1, ["Taunt"] = 1 } };
        knight.Equip[0] = "Iron Sword";
        return knight;
    }
}

sealed partial class Character
{
    /// <summary>Accepted quests by name, with the kills counted for each.</summary>
    public Dictionary<string, int> Quests { get; } = [];
    public HashSet<string> QuestsDone { get; } = [];
    public List<Hired> Hirelings { get; } = [Hired.Of("Knight")];
    /// <summary>Hirelings resting in the adventure book.</summary>
    public List<Hired> Box { get; } = [];

    /// <summary>Slain mobs by name.</summary>
    public Dictionary<string, int> Kills { get; } = [];

    /// <summary>Counts a slain mob, also for the accepted kill quests that target it; true when such a
    /// quest advanced.</summary>
    public bool Slew(string mob)
    {
        Kills[mob] = Kills.GetValueOrDefault(mob) + 1;
        var advanced = false;
        foreach (var quest in StandInQuest.All)
            if (quest.Kind == "kill" && quest.Target == mob && Quests.TryGetValue(quest.Name, out var kills))
                (Quests[quest.Name], advanced) = (kills + 1, true);
        return advanced;
    }
}

public sealed partial class StandInServer
{
    private const int PartySize = 5, SkillCap = 20;
    private static readonly string[] EquipColumns = ["weapon", "shield", "helm", "armor", "boots", "misc"];
    /// <summary>Ground hirelings by map, as blob entries; a recruited one leaves its entry empty so the
    /// slots of the others stay.</summary>
    private readonly Dictionary<string, string[]> _ground = [];

    /// <summary>True when the subject is one of this area's.</summary>
    private bool Party(Link link, Character self, string subject, string content)
    {
        List<(Link To, string Subject, string Text)> replies = [];
        void Reply(string reply, string text) => replies.Add((link, reply, text));
        var number = int.TryParse(content, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
        var party = self.Hirelings;
        lock (_gate)
        {
            switch (subject)
            {
                case "world/openService" when content.EndsWith("-quest_giver", StringComparison.Ordinal):
                    if (ServiceNpc(self, "quest_giver", content[..^"-quest_giver".Length]) != null)
                        Reply("QuestOffer", QuestsJson(self, StandInQuest.All.Where(q => !self.Quests.ContainsKey(q.Name) && !self.QuestsDone.Contains(q.Name))));
                    break;
                case "world/openService" when content.EndsWith("-quest_ender", StringComparison.Ordinal):
                    if (ServiceNpc(self, "quest_ender", content[..^"-quest_ender".Length]) != null) Reply("QuestTurnIn", QuestsJson(self, ActiveQuests(self)));
                    break;
                case "quests/accept":
                    var reason = ServiceNpc(self, "quest_giver") == null ? "too_far"
                        : StandInQuest.All.Any(q => q.Name == content) && !self.Quests.ContainsKey(content) && !self.QuestsDone.Contains(content) ? ""
                        : "not_offered";
                    if (reason.Length == 0) self.Quests[content] = 0;
                    Reply("zQuests", QuestsJson(self, ActiveQuests(self)));
                    Reply("quests/accept", JsonSerializer.Serialize(new { ok = reason.Length == 0, quest = content, reason }));
                    break;
                case "quests/abandon":
                    self.Quests.Remove(content);
                    Reply("zQuests", QuestsJson(self, ActiveQuests(self)));
                    break;
                case "quests/turnIn":
                    TurnIn(self, content, Reply);
                    break;
                case "items/use" when content.Split(':') is [var bag, var member]
                    && int.TryParse(bag, out var bagSlot) && self.Items.Slots.TryGetValue(bagSlot, out var held)
                    && StandInItems.Def(held.Item) is { Category: "book" } book:
                    // A skill book raises its skill on the hireling by one level: the first teaches it.
                    var learner = int.TryParse(member, out var m) && m >= 1 && m <= party.Count ? party[m - 1] : null;
                    var skill = learner == null ? null : HirelingSkills.Kit(learner.Class).FirstOrDefault(d => d.Name == book.TargetSkill);
                    if (learner == null || skill == null || learner.Level < skill.UnlockLevel || learner.Skills.GetValueOrDefault(skill.Name) >= SkillCap)
                    {
                        Reply("sqa", $"* {learner?.Name ?? "Nobody"} cannot learn from the {book.Name}.");
                        break;
                    }
                    learner.Skills[skill.Name] = learner.Skills.GetValueOrDefault(skill.Name) + 1;
                    TakeOne(self.Items, bagSlot);
                    Reply("zInventory", self.Items.Json());
                    Reply("zHirelings", PartyJson(party));
                    break;
                case "items/use":
                    return false;
                case var _ when subject.StartsWith("hirelings/equip", StringComparison.Ordinal):
                    // hirelings/equip<slot> <bagSlot>
                    var wearer = int.TryParse(subject["hirelings/equip".Length..], out var w) && w >= 1 && w <= party.Count ? party[w - 1] : null;
                    var column = self.Items.Slots.TryGetValue(number, out var worn)
                        ? Array.IndexOf(EquipColumns, StandInItems.Def(worn.Item).EquipSlot) : -1;
                    if (wearer == null || column < 0)
                    {
                        Reply("sqa", $"* {(wearer == null ? "There is no such hireling." : $"{wearer.Name} cannot wear that.")}");
                        break;
                    }
                    WearOn(self.Items, wearer, column, number);
                    Reply("zInventory", self.Items.Json());
                    Reply("zHirelings", PartyJson(party));
                    break;
                case "hirelings/unequip":
                    // 529 + (slot - 1)·10 + column
                    var (owner, col) = number >= 529 ? ((number - 529) / 10, (number - 529) % 10) : (-1, -1);
                    if (owner < 0 || owner >= party.Count || col >= EquipColumns.Length || party[owner].Equip[col].Length == 0) break;
                    if (!self.Items.Give(party[owner].Equip[col], 1))
                    {
                        Reply("sqa", "* Your bag is full.");
                        break;
                    }
                    party[owner].Equip[col] = "";
                    Reply("zInventory", self.Items.Json());
                    Reply("zHirelings", PartyJson(party));
                    break;
                case "hirelings/autoEquip":
                    // Each column takes the dearest carried item that fits it, when dearer than the worn one.
                    if (number < 1 || number > party.Count) break;
                    var fitted = party[number - 1];
                    for (var c = 0; c < EquipColumns.Length; c++)
                    {
                        var best = self.Items.Slots.Where(s => StandInItems.Def(s.Value.Item).EquipSlot == EquipColumns[c])
                            .OrderByDescending(s => StandInItems.Def(s.Value.Item).Price).FirstOrDefault();
                        if (best.Value.Item is { } item && (fitted.Equip[c].Length == 0 || StandInItems.Def(item).Price > StandInItems.Def(fitted.Equip[c]).Price))
                            WearOn(self.Items, fitted, c, best.Key);
                    }
                    Reply("zInventory", self.Items.Json());
                    Reply("zHirelings", PartyJson(party));
                    break;
                case "hirelings/dismiss":
                    // The hireling leaves; its gear returns to the bag.
                    if (number < 1 || number > party.Count) break;
                    var gear = party[number - 1].Equip.Where(e => e.Length > 0).ToList();
                    if (self.Items.Capacity - self.Items.Slots.Count < gear.Count)
                    {
                        Reply("sqa", "* Make room in your bag for the gear first.");
                        break;
                    }
                    gear.ForEach(e => self.Items.Give(e, 1));
                    party.RemoveAt(number - 1);
                    Reply("hirelings/dismiss", content);
                    Reply("zInventory", self.Items.Json());
                    Reply("zHirelings", PartyJson(party));
                    break;
                case "hirelings/recruit":
                    // A ground hireling within 2 tiles joins; every player on the map sees it go.
                    var map = StandInMap.ById[self.Map];
                    var ground = _ground.TryGetValue(map.Id, out var entries) ? entries : _ground[map.Id] = map.GroundHirelings.Split('|');
                    var recruit = GroundHirelingsBlob.Parse(GroundBlob(map)).FirstOrDefault(g => g.Slot == number && TilesAway(self, g.X, g.Y) <= 2);
                    if (recruit == null || party.Count >= PartySize)
                    {
                        Reply("sqa", recruit == null ? "* Nobody here to recruit." : "* Your party is full.");
                        break;
                    }
                    party.Add(Hired.Of(recruit.Class));
                    ground[number - 1] = "";
                    foreach (var member in _groups.GetValueOrDefault("@" + map.Id) ?? [])
                        replies.Add((member, "GroundHirelings", GroundBlob(map)));
                    Reply("zHirelings", PartyJson(party));
                    break;
                case "world/clickAdventureBook":
                    var objects = StandInMap.ById[self.Map].Objects.Split('|');
                    var dash = content.LastIndexOf('-');
                    if (dash > 0 && content[..dash] == self.Map && int.TryParse(content[(dash + 1)..], out var at)
                        && at >= 1 && at <= objects.Length && objects[at - 1].StartsWith("adventurebook", StringComparison.Ordinal))
                        Reply("zAdventureBook", PartyJson(self.Box));
                    break;
                case "world/adventureBookDeposit" or "world/adventureBookWithdraw":
                    var deposit = subject == "world/adventureBookDeposit";
                    var (from, to) = deposit ? (party, self.Box) : (self.Box, party);
                    if (number < 1 || number > from.Count) break;
                    var moved = from[number - 1];
                    if (!deposit && party.Count >= PartySize)
                    {
                        Reply("AdventureBookText", "Your party is full.");
                        break;
                    }
                    from.RemoveAt(number - 1);
                    to.Add(moved);
                    Reply("zAdventureBookRefresh", PartyJson(self.Box));
                    Reply("zHirelings", PartyJson(party));
                    Reply("AdventureBookText", deposit ? $"{moved.Name} rests in the adventure book." : $"{moved.Name} rejoins your party.");
                    break;
                default:
                    return false;
            }
        }
        foreach (var (to, reply, text) in replies) Push(to, reply, text);
        return true;
    }

    /// <summary>quests/turnIn "name[ pick,pick]": one pick per choice group; a deliver quest hands its
    /// items over. Called under the lock.</summary>
    private static void TurnIn(Character self, string content, Action<string, string> reply)
    {
        var parts = content.Split(' ', 2);
        var quest = StandInQuest.All.FirstOrDefault(q => q.Name == parts[0] && self.Quests.ContainsKey(q.Name));
        var picks = parts.Length > 1 ? parts[1].Split(',').Select(p => int.TryParse(p, out var i) ? i : -1).ToList() : [];
        var rewards = quest?.Rewards.Where((r, i) => r.Group == 0 || picks.Contains(i)).ToList() ?? [];
        var reason = quest == null ? "not_active"
            : ServiceNpc(self, "quest_ender") == null ? "too_far"
            : QuestProgress(self, quest) < 1 ? "not_ready"
            : picks.Any(i => i < 0 || i >= quest.Rewards.Length || quest.Rewards[i].Group == 0) ? "invalid_reward_choice"
            : !picks.Select(i => quest.Rewards[i].Group).Order()
                .SequenceEqual(quest.Rewards.Select(r => r.Group).Where(g => g > 0).Distinct().Order()) ? "reward_choice_required"
            : self.Items.Capacity - self.Items.Slots.Count < rewards.Count(r => r.Kind == "item") ? "inventory_full"
            : "";
        var message = "";
        if (reason.Length == 0)
        {
            if (quest!.Kind == "deliver") self.Items.Take(quest.Target, 1);
            foreach (var (kind, payload, _) in rewards)
            {
                var (item, count) = new QuestReward(kind, payload, 0).SplitPayload();
                if (kind == "gold") self.Gold += int.Parse(payload, CultureInfo.InvariantCulture);
                else self.Items.Give(item, count);
            }
            self.Quests.Remove(quest.Name);
            self.QuestsDone.Add(quest.Name);
            message = "You receive " + string.Join(", ", rewards.Select(r => new QuestReward(r.Kind, r.Payload, 0).Preview)) + ".";
            reply("zInventory", self.Items.Json());
            reply("zCurrency", Currency(self));
            reply("zQuests", QuestsJson(self, ActiveQuests(self)));
        }
        reply("quests/turnIn", JsonSerializer.Serialize(new { ok = reason.Length == 0, quest = parts[0], reason, message }));
    }

    private static IEnumerable<StandInQuest> ActiveQuests(Character self) => StandInQuest.All.Where(q => self.Quests.ContainsKey(q.Name));

    /// <summary>0 or 1: whether the one objective is met.</summary>
    private static int QuestProgress(Character self, StandInQuest quest) => !self.Quests.TryGetValue(quest.Name, out var kills) ? 0
        : Math.Min(1, quest.Kind switch { "deliver" => self.Items.CountOf(quest.Target), "talk" => 1, _ => kills });

    /// <summary>The zQuests / QuestOffer / QuestTurnIn payload: every key any of the three reads.</summary>
    private static string QuestsJson(Character self, IEnumerable<StandInQuest> quests) => JsonSerializer.Serialize(new
    {
        quests = quests.Select(q => new
        {
            name = q.Name, title = q.Title, offer_text = q.Offer, journal_text = q.Journal, npc_name = StandInQuest.Giver,
            turn_in_ready = QuestProgress(self, q) == 1, complete_text = "Well done! Here is your reward.", incomplete_text = q.Journal,
            objectives = new[] { new { stage = 1, type = q.Kind, label = q.Target, target = q.Target, progress = QuestProgress(self, q), count = 1 } },
            rewards = q.Rewards.Select((r, i) => new { idx = i, kind = r.Kind, payload = r.Payload, choice_group = r.Group }),
        }),
    });

    /// <summary>The zHirelings / zAdventureBook payload; slots are 1-based list positions.</summary>
    private static string PartyJson(List<Hired> hirelings) => JsonSerializer.Serialize(new
    {
        hirelings = hirelings.Select((h, i) => new
        {
            slot = i + 1, @class = h.Class, name = h.Name, level = h.Level, xp = h.Xp, xp_needed = 100 * h.Level,
            xp_remaining = 100 * h.Level - h.Xp, next_level = h.Level + 1, hp = h.Hp, sp = h.SpMax, sp_max = h.SpMax, speed = 5,
            effective = new
            {
                hp = h.Stats[0], strength = h.Stats[1], intelligence = h.Stats[2], aim = h.Stats[3],
                defense = h.Stats[4], magic_defense = h.Stats[5], evasion = h.Stats[6],
            },
            skills = HirelingSkills.Kit(h.Class).Select(d => new
            {
                slot = d.Slot, name = d.Name, activation = d.Kind.ToString().ToLowerInvariant(), unlock_level = d.UnlockLevel,
                unlocked = h.Level >= d.UnlockLevel, level = h.Skills.GetValueOrDefault(d.Name),
                tier = HirelingSkills.MacroTierOf(h.Skills.GetValueOrDefault(d.Name)), level_cap = SkillCap,
                book_cost = 1, book_rarity = "common", next_level_requirement = h.Skills.GetValueOrDefault(d.Name) < SkillCap ? d.UnlockLevel : 0,
                can_train = h.Level >= d.UnlockLevel && h.Skills.GetValueOrDefault(d.Name) < SkillCap,
                bands = d.TierBehaviors.Select((text, t) => new { min_level = new[] { 0, 4, 8 }[t], max_level = new[] { 3, 7, SkillCap }[t], description = text }),
            }),
            equip = EquipColumns.Zip(h.Equip).ToDictionary(e => e.First, e => e.Second),
        }),
    });

    /// <summary>The GroundHirelings blob of a map as it stands. Called under the lock.</summary>
    private string GroundBlob(StandInMap map) => _ground.TryGetValue(map.Id, out var entries) ? string.Join('|', entries) : map.GroundHirelings;

    /// <summary>Puts the item of a bag slot on a hireling; what the column held goes back to the bag.</summary>
    private static void WearOn(Inventory items, Hired hireling, int column, int bagSlot)
    {
        var worn = hireling.Equip[column];
        hireling.Equip[column] = items.Slots[bagSlot].Item;
        TakeOne(items, bagSlot);
        if (worn.Length > 0) items.Give(worn, 1);
    }

    /// <summary>Takes one item from a bag slot.</summary>
    private static void TakeOne(Inventory items, int slot)
    {
        var (item, count) = items.Slots[slot];
        if (count > 1) items.Slots[slot] = (item, count - 1);
        else items.Slots.Remove(slot);
    }
}
