// Stand-in for the game's server: the Craft subjects: crafting at a bench, enhancing
// at the Enhancement bench, and the mailbox.
using System.Globalization;
using System.Text.Json;
using ObleFen.Net.Wire;
using ObleFen.Net.Workbench;

namespace ObleFen.GameServer;

/// <summary>A letter; claiming it keeps the text and takes its gold and item.</summary>
sealed record Mail(int Id, string Sender, string Kind, string Subject, string Body, int Gold, string Item, int Count,
    string Recipient = "", string SentAt = "");

sealed partial class Character
{
    public int CraftXp { get; set; }
    public List<Mail> Inbox { get; } =
        [new(1, "Old Guide", "system", "Welcome", "Welcome to town! A little something to start you off.", 20, "Mana Draught", 1, name)];
    public List<Mail> Sent { get; } = [];
}

public sealed partial class StandInServer
{
    /// <summary>Every character is a smith; a craft level is 100 craft xp.</summary>
    private const string Profession = "Smith";

    /// <param name="Xp">The craft xp one make earns.</param>
    private sealed record Recipe(string Product, string Bench, int Level, int Gold, int Xp, params (string Item, int Need)[] Inputs);

    /// <summary>What sending a letter costs, as the compose screen states (ObleFen.Game/src/Ui/MailboxPanel.cs).</summary>
    private const int MailFee = 10;

    private static readonly Recipe[] Recipes = [new("Iron Sword", "Blacksmith", 1, 10, 25, ("Iron Ore", 2))];

    /// <summary>Taking an item to its next grade costs ore and gold; a failure loses only those. The chance
    /// of success falls by <see cref="EnhanceChanceLoss"/> points a grade the item already has.</summary>
    private const string EnhanceOre = "Iron Ore";
    private const int EnhanceOreCount = 1, EnhanceGold = 20, EnhanceChanceLoss = 100;

    /// <summary>True when the subject is one of this area's.</summary>
    private bool Craft(Link link, Character self, string subject, string content)
    {
        (Link Link, string Count)? flag = null;
        List<(string Subject, string Text)>? replies;
        lock (_gate)
            replies = subject switch
            {
                "skills/recipes" => [("zCraft", CraftJson(self))],
                "craft" => Make(self, content),
                "skills/enhancement" => [("zEnhancement", EnhancementJson(self))],
                "skills/enhance" => Enhance(self, content),
                "world/clickMailbox" => IsMailbox(self, content) ? [("zMailbox", MailboxJson(self))] : [],
                "world/mailboxClaim" => ClaimMail(self, content),
                "world/mailboxSend" => SendMail(self, content, out flag),
                _ => null,
            };
        if (replies == null) return false;
        foreach (var (reply, text) in replies) Push(link, reply, text);
        if (flag is { } to) Push(to.Link, "zMailFlag", to.Count);
        return true;
    }

    private static string CraftJson(Character self) => JsonSerializer.Serialize(new
    {
        profession = Profession, craftLevel = 1 + self.CraftXp / 100, xpTotal = self.CraftXp, queued = false,
        professions = new[] { Profession },
        recipes = Recipes.Select(r => new
        {
            product = r.Product, category = StandInItems.Def(r.Product).Category, tier = StandInItems.Def(r.Product).Tier,
            learned = true, craftLevel = r.Level, goldCost = r.Gold, profession = Profession, bench = r.Bench,
            inputs = r.Inputs.Select(i => new { item = i.Item, tier = StandInItems.Def(i.Item).Tier, need = i.Need }),
        }),
    });

    /// <summary>Within 2 tiles (Chebyshev) of any tile of a bench offering the craft.</summary>
    private static bool AtBench(Character self, string craft)
    {
        var (col, row) = WorldAnchor.TileOf(self.X, self.Y);
        return BenchesBlob.Parse(StandInMap.ById[self.Map].Benches).Any(b => b.Crafts.Contains(craft, StringComparer.OrdinalIgnoreCase)
            && BenchFootprint.Cells(b).Any(c => Math.Max(Math.Abs(c.Col - col), Math.Abs(c.Row - row)) <= 2));
    }

    /// <summary>craft &lt;product&gt;: inputs and gold for the product and craft xp, or a refusal that changes nothing.</summary>
    private static List<(string, string)> Make(Character self, string product)
    {
        var recipe = Recipes.FirstOrDefault(r => r.Product == product);
        var refusal = recipe == null ? "You know no such recipe."
            : 1 + self.CraftXp / 100 < recipe.Level ? $"You need craft level {recipe.Level}."
            : !AtBench(self, recipe.Bench) ? $"Stand at a {recipe.Bench} bench."
            : self.Gold < recipe.Gold || recipe.Inputs.Any(i => self.Items.CountOf(i.Item) < i.Need)
                ? $"You need {string.Concat(recipe.Inputs.Select(i => $"{i.Need} {i.Item}, "))}and {recipe.Gold} gold."
            : null;
        if (refusal == null)
        {
            foreach (var (item, need) in recipe!.Inputs) self.Items.Take(item, need);
            if (self.Items.Give(product, 1)) (self.Gold, self.CraftXp) = (self.Gold - recipe.Gold, self.CraftXp + recipe.Xp);
            else
            {
                foreach (var (item, need) in recipe.Inputs) self.Items.Give(item, need);
                refusal = "Your bags are full.";
            }
        }
        var result = JsonSerializer.Serialize(new { product, message = refusal ?? $"You made {product}." });
        return refusal != null ? [("zCraftResult", result)]
            : [("zCraftResult", result), ("zCraft", CraftJson(self)), ("zInventory", self.Items.Json()), ("zCurrency", Currency(self))];
    }

    /// <summary>An item's next grade ("Iron Sword" → "Iron Sword +1" → "Iron Sword +2") and the chance of
    /// reaching it.</summary>
    private static (string Target, int Chance) NextGrade(string item)
    {
        var plus = item.LastIndexOf(" +", StringComparison.Ordinal);
        var grade = plus > 0 && int.TryParse(item[(plus + 2)..], out var g) ? g : 0;
        return ($"{(grade > 0 ? item[..plus] : item)} +{grade + 1}", Math.Max(0, 100 - EnhanceChanceLoss * grade));
    }

    /// <summary>One quote per carried item that has a next grade.</summary>
    private static string EnhancementJson(Character self) => JsonSerializer.Serialize(new
    {
        items = self.Items.Slots.Select(s => (Held: s, Next: NextGrade(s.Value.Item)))
            .Where(q => StandInItems.ByName.ContainsKey(q.Next.Target)).Select(q => new
            {
                slot = q.Held.Key, item = q.Held.Value.Item, target = q.Next.Target, failure = "nothing lost", chance = q.Next.Chance,
                materialCount = EnhanceOreCount, gold = EnhanceGold, ore = EnhanceOre, verdant = "",
            }),
    });

    /// <summary>skills/enhance slot|item|0|0.</summary>
    private static List<(string, string)> Enhance(Character self, string content)
    {
        var fields = content.Split('|');
        var slot = fields.Length > 1 && int.TryParse(fields[0], out var s) ? s : 0;
        var (target, chance) = fields.Length > 1 ? NextGrade(fields[1]) : ("", 0);
        var refusal = !self.Items.Slots.TryGetValue(slot, out var held) || held.Item != fields[1] || !StandInItems.ByName.ContainsKey(target)
                ? "That cannot be enhanced."
            : !AtBench(self, Bench.EnhancementCraft) ? "Stand at an Enhancement bench."
            : self.Items.CountOf(EnhanceOre) < EnhanceOreCount || self.Gold < EnhanceGold
                ? $"You need {EnhanceOreCount} {EnhanceOre} and {EnhanceGold} gold."
            : null;
        if (refusal != null)
            return [("zEnhancementResult", JsonSerializer.Serialize(new { accepted = false, success = false, message = refusal }))];
        self.Items.Take(EnhanceOre, EnhanceOreCount);
        self.Gold -= EnhanceGold;
        var success = Random.Shared.Next(100) < chance;
        if (success) self.Items.Slots[slot] = (target, held.Count);
        var message = success ? $"Your {held.Item} is now {target}." : $"The {held.Item} resists; nothing else is lost.";
        return
        [
            ("zEnhancementResult", JsonSerializer.Serialize(new { accepted = true, success, message })),
            ("zEnhancement", EnhancementJson(self)), ("zInventory", self.Items.Json()), ("zCurrency", Currency(self)),
        ];
    }

    /// <summary>map-slot names a mailbox object of the player's map.</summary>
    private static bool IsMailbox(Character self, string content)
    {
        var dash = content.LastIndexOf('-');
        return dash > 0 && content[..dash] == self.Map && int.TryParse(content[(dash + 1)..], out var slot)
            && StandInMap.ById[self.Map].Objects.Split('|').ElementAtOrDefault(slot - 1)?.StartsWith("mailbox:", StringComparison.Ordinal) == true;
    }

    private static string MailboxJson(Character self) =>
        JsonSerializer.Serialize(new { mail = self.Inbox.Select(MailJson), sent = self.Sent.Select(MailJson) });

    private static object MailJson(Mail m) => new
    {
        id = m.Id, sender = m.Sender, kind = m.Kind, subject = m.Subject, body = m.Body, gold = m.Gold, cash = 0,
        items = m.Count > 0 ? new[] { new { name = m.Item, count = m.Count } } : [], recipient = m.Recipient, sent_at = m.SentAt,
    };

    private static List<(string, string)> MailDone(Character self, string message) =>
        [("MailboxText", message), ("zMailboxRefresh", MailboxJson(self)), ("zInventory", self.Items.Json()), ("zCurrency", Currency(self))];

    /// <summary>world/mailboxClaim &lt;id&gt;: the mail's gold and item, once.</summary>
    private static List<(string, string)> ClaimMail(Character self, string content)
    {
        var index = int.TryParse(content, out var id) ? self.Inbox.FindIndex(m => m.Id == id) : -1;
        var mail = index < 0 ? null : self.Inbox[index];
        if (mail is null || mail.Gold == 0 && mail.Count == 0) return [("MailboxText", "There is nothing to claim.")];
        if (!self.Items.Give(mail.Item, mail.Count)) return [("MailboxText", "Your bags are full.")];
        self.Gold += mail.Gold;
        self.Inbox[index] = mail with { Gold = 0, Item = "", Count = 0 };
        return MailDone(self, $"You take what came with \"{mail.Subject}\".");
    }

    /// <summary>world/mailboxSend to~subject~body~item~count~gold: the item and gold leave the sender for the
    /// named character's inbox, and the sender pays the fee; <paramref name="flag"/> tells the recipient, if
    /// online, its mail count.</summary>
    private List<(string, string)> SendMail(Character self, string content, out (Link Link, string Count)? flag)
    {
        flag = null;
        var f = content.Split('~');
        var to = f.Length == 6 ? _accounts.SelectMany(a => a.Characters).FirstOrDefault(c => c.Name.Equals(f[0], StringComparison.OrdinalIgnoreCase)) : null;
        int count = 0, gold = 0;
        var refusal = f.Length != 6 || !int.TryParse(f[4], out count) || !int.TryParse(f[5], out gold) || count < 0 || gold < 0
                ? "That letter cannot be sent."
            : to == null ? $"No one is called {f[0]}."
            : self.Items.CountOf(f[3]) < count || self.Gold < gold ? "You don't have what you are sending."
            : self.Gold < gold + MailFee ? $"You can't pay the {MailFee} gold fee."
            : null;
        if (refusal != null) return [("MailboxText", refusal)];
        var item = count > 0 ? f[3] : "";
        self.Items.Take(item, count);
        self.Gold -= gold + MailFee;
        var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        to!.Inbox.Add(new(to.Inbox.Select(m => m.Id).DefaultIfEmpty().Max() + 1, self.Name, "player", f[1], f[2], gold, item, count, to.Name, now));
        self.Sent.Add(new(self.Sent.Count + 1, self.Name, "player", f[1], f[2], gold, item, count, to.Name, now));
        if (_online.TryGetValue(to.Name, out var other)) flag = (other, to.Inbox.Count.ToString(CultureInfo.InvariantCulture));
        return MailDone(self, $"Your letter to {to.Name} is on its way.");
    }
}
