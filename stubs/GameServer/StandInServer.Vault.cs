// Stand-in for the game's server: the Vault subjects.
using System.Globalization;
using System.Text.Json;
using ObleFen.Net.Wire;

namespace ObleFen.GameServer;

public sealed partial class StandInServer
{
    private const string NoBanker = "* There is no banker here!", OfficersOnly = "* Only guild officers (a General or the Lord) can do that!";
    private readonly Guild _guild = new("Oak Guard", new() { ["Hero"] = true, ["Vera"] = false }) { Gold = 1234 };

    /// <summary>True when the subject is one of this area's.</summary>
    private bool Vault(Link link, Character self, string subject, string content)
    {
        var fields = content.Split(':');
        int Number(int i) => int.TryParse(fields.ElementAtOrDefault(i), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
        int? Destination() => fields.Length > 2 ? Number(2) : null;
        List<(string Subject, string Text)> replies = [];
        lock (_gate)
        {
            var guild = GuildOf(self);
            switch (subject)
            {
                case "world/openService" when content.EndsWith("-banker", StringComparison.Ordinal):
                    replies.Add(Banker(self, content[..^"-banker".Length]) ? ("BalanceReturned", $"{self.Banked}") : ("sqa", NoBanker));
                    break;
                case "vault/view":
                    replies.Add(Banker(self) ? ("zVault", VaultJson(self.Vault)) : ("sqa", NoBanker));
                    break;
                case "bank/bagView":
                    replies.Add(("zBags", BagsJson(self)));
                    break;
                case "guildvault/view":
                    if (guild != null) replies.AddRange([("zGuildVault", GuildVaultJson(guild, self)), ("zGuildBank", GuildBankJson(guild))]);
                    break;
                case "vault/deposit" or "vault/withdraw" or "guildvault/deposit" or "guildvault/withdraw":
                {
                    var personal = subject.StartsWith("vault/", StringComparison.Ordinal);
                    var deposit = subject.EndsWith("/deposit", StringComparison.Ordinal);
                    var store = personal ? self.Vault : guild?.Vault;
                    var refusal = !Banker(self) ? NoBanker
                        : store == null ? "* You must be in a guild to use the guild vault!"
                        : !personal && !deposit && !guild!.Members[self.Name] ? OfficersOnly
                        : deposit ? Move(self.Items, Number(0), Number(1), store, Destination())
                        : Move(store, Number(0), Number(1), self.Items, Destination());
                    replies.Add(("zInventoryActionResult", JsonSerializer.Serialize(new
                    {
                        action = subject, container = personal ? "vault" : "guild_vault", ok = refusal == null, message = refusal ?? "",
                    })));
                    if (refusal == null)
                        replies.AddRange([personal ? ("zVault", VaultJson(store!)) : ("zGuildVault", GuildVaultJson(guild!, self)), ("zInventory", self.Items.Json())]);
                    break;
                }
                case "bank/deposit" or "bank/withdraw" or "bank/guildDeposit" or "bank/guildWithdraw":
                {
                    var personal = !subject.StartsWith("bank/guild", StringComparison.Ordinal);
                    var deposit = subject.EndsWith("eposit", StringComparison.Ordinal);
                    var amount = Number(1);
                    var banked = personal ? self.Banked : guild?.Gold ?? 0;
                    var refusal = fields[0] != self.Map || !Banker(self) ? NoBanker
                        : !personal && guild == null ? "* You must be in a guild to use the guild bank!"
                        : deposit ? (self.Gold == 0 ? "* You have no Gold to deposit!" : amount > self.Gold ? "* You don't have enough Gold to deposit!" : null)
                        : !personal && !guild!.Members[self.Name] ? OfficersOnly
                        : amount > banked ? (personal ? "* You don't have that much in your account!" : "* The guild bank doesn't have that much!")
                        : null;
                    if (refusal == null)
                    {
                        var moved = deposit ? amount : -amount;
                        (self.Gold, banked) = (self.Gold - moved, banked + moved);
                        if (personal) self.Banked = banked;
                        else guild!.Gold = banked;
                    }
                    replies.Add(("zBankTransfer", JsonSerializer.Serialize(new
                    {
                        action = subject, container = personal ? "vault" : "guild_vault", ok = refusal == null, message = refusal ?? "",
                        banked_gold = banked, carried_gold = self.Gold, guild = personal ? null : guild?.Name ?? "",
                    })));
                    if (!personal && guild != null) replies.Add(("zGuildBank", GuildBankJson(guild)));
                    break;
                }
                case "bank/balance":
                    replies.Add(("sqa", fields[0] == self.Map && Banker(self) ? $"The Banker says \"You have {self.Banked} Gold in the bank.\"" : NoBanker));
                    break;
                case "bank/guildBankBalance":
                    replies.Add(content != self.Map || !Banker(self) ? ("sqa", NoBanker)
                        : guild == null ? ("sqa", "* You must be in a guild to use the guild bank!") : ("zGuildBank", GuildBankJson(guild)));
                    break;
                default:
                    return false;
            }
        }
        foreach (var (reply, text) in replies) Push(link, reply, text);
        return true;
    }

    /// <summary>A banker within the client's service range; <paramref name="at"/> (<c>map-slot</c>) names which one.</summary>
    private static bool Banker(Character self, string? at = null) => ServiceNpc(self, "banker", at) != null;

    /// <summary>Moves <paramref name="count"/> of the stack in <paramref name="slot"/> into the other store, onto
    /// <paramref name="destination"/> when one is named; the refusal, or null once moved.</summary>
    private static string? Move(Inventory from, int slot, int count, Inventory to, int? destination)
    {
        if (!from.Slots.TryGetValue(slot, out var held) || count < 1 || count > held.Count) return "* That item is not there any more.";
        if (destination is { } cell)
        {
            if (cell < 1 || cell > to.Capacity
                || to.Slots.TryGetValue(cell, out var there) && (there.Item != held.Item || !StandInItems.Def(held.Item).Stackable))
                return "* That slot is taken.";
            to.Slots[cell] = (held.Item, to.Slots.GetValueOrDefault(cell).Count + count);
        }
        else if (!to.Give(held.Item, count)) return "* There is no room for that!";
        if (held.Count == count) from.Slots.Remove(slot);
        else from.Slots[slot] = (held.Item, held.Count - count);
        return null;
    }

    private Guild? GuildOf(Character self) => _guild.Members.ContainsKey(self.Name) ? _guild : null;

    /// <summary>A bag container of the character's (<c>inventory</c>, <c>vault</c>; <c>guild_vault</c> is its
    /// guild's): the store whose capacity the bags set, and the bags fitted to it. Called under the lock.</summary>
    internal (Inventory Store, List<EquippedBag> Bags)? Container(Character self, string kind) => kind switch
    {
        "inventory" => (self.Items, self.InventoryBags),
        "vault" => (self.Vault, self.VaultBags),
        "guild_vault" when GuildOf(self) is { } guild => (guild.Vault, guild.Bags),
        _ => null,
    };

    /// <summary>The zBags payload, every container the character has. Called under the lock.</summary>
    internal string BagsJson(Character self) => JsonSerializer.Serialize(new
    {
        containers = new[] { "inventory", "vault", "guild_vault" }.Select(kind => (kind, row: Container(self, kind)))
            .Where(c => c.row != null).Select(c => new
            {
                c.kind,
                capacity = c.row!.Value.Store.Capacity,
                max_bags = 4,
                bags = c.row.Value.Bags.Select(b => new { bag_slot = b.BagSlot, tier = b.Tier, item = b.Item }),
                guild = c.kind == "guild_vault" ? GuildOf(self)!.Name : "",
                officer = c.kind == "guild_vault" && GuildOf(self)!.Members[self.Name],
            }),
    });

    private static object VaultItems(Inventory store) => store.Slots.Select(s =>
    {
        var entry = Inventory.Entry(s.Key, s.Value.Item, s.Value.Count);
        entry["tradeable"] = StandInItems.Def(s.Value.Item).Category != "quest";
        return entry;
    });

    private static string VaultJson(Inventory store) => JsonSerializer.Serialize(new { slots = store.Capacity, items = VaultItems(store) });

    private static string GuildVaultJson(Guild guild, Character self) => JsonSerializer.Serialize(new
    {
        guild = guild.Name, officer = guild.Members[self.Name], slots = guild.Vault.Capacity, items = VaultItems(guild.Vault),
    });

    private static string GuildBankJson(Guild guild) => JsonSerializer.Serialize(new { guild = guild.Name, gold = guild.Gold });

    /// <summary>A guild's shared vault and bank; <paramref name="members"/> maps a name to whether it is an officer.</summary>
    private sealed class Guild(string name, Dictionary<string, bool> members)
    {
        public string Name { get; } = name;
        public Dictionary<string, bool> Members { get; } = members;
        public Inventory Vault { get; } = new(20);
        public List<EquippedBag> Bags { get; } = [];
        public int Gold { get; set; }
    }
}

sealed partial class Character
{
    public Inventory Vault { get; } = new(20) { Slots = { [1] = ("Oak Log", 5) } };
    public int Banked { get; set; } = 150;
    public List<EquippedBag> InventoryBags { get; } = [];
    public List<EquippedBag> VaultBags { get; } = [];
}
