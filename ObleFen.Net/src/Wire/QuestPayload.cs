using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// `quests` bundled on login, `offer_quest`, `status_update` and some
/// `actor_quest` broadcasts. The `rewards` array
/// is read by the shared <see cref="QuestReward"/> reader.
/// </summary>
public sealed record OfferedQuest(
    string Name,
    string Title,
    string OfferText,
    IReadOnlyList<QuestReward> Rewards)
{
    /// <summary>Who offers it and its start requirements;
    /// <see cref="QuestDetails.Empty"/> on pushes that carry neither.</summary>
    public QuestDetails Details { get; init; } = QuestDetails.Empty;
}

/// <summary>Decoders for the `offered` key payload.</summary>
public static class QuestOffer
{
    /// <summary>The `quests` array; empty when absent or malformed.
    /// Entries without a name are dropped — there is nothing to accept.</summary>
    public static IReadOnlyList<OfferedQuest> Parse(string? json)
    {
        if (string.IsNullOrEmpty(json)) return Array.Empty<OfferedQuest>();
        try
        {
            using var document = JsonDocument.Parse(json);
            // Read runs inside the using block, so every record is built before the document is
            // disposed and its elements stop being valid.
            return Read(document.RootElement);
        }
        catch (JsonException)
        {
            return Array.Empty<OfferedQuest>();
        }
    }

    private static List<OfferedQuest> Read(in JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("quests", out var quests) ||
            quests.ValueKind != JsonValueKind.Array)
            return new List<OfferedQuest>();

        var list = new List<OfferedQuest>();
        foreach (var entry in quests.EnumerateArray())
        {
            // Non-object entries are skipped rather than failing the whole array.
            if (entry.ValueKind != JsonValueKind.Object) continue;
            var name = QuestJsonFields.ReadString(entry, "name");
            // Only a nameless entry is dropped; duplicate names are kept in wire order.
            if (name.Length == 0) continue;
            list.Add(new OfferedQuest(
                Name: name,
                Title: QuestJsonFields.ReadString(entry, "title"),
                OfferText: QuestJsonFields.ReadString(entry, "offer_text"),
                Rewards: QuestReward.Read(entry))
            {
                Details = QuestDetails.Read(entry),
            });
        }
        return list;
    }
}

/// <summary>
/// One reward row: `kind` (`item` / `gold` / `craft_xp` / `skill_book`)
/// with a `payload` whose meaning follows the kind, and `choice_group`
/// (0 = always granted). Shared by the before-complete preview and the
/// active quest's reward display.
/// </summary>
public sealed record QuestReward(string Kind, string Payload, int ChoiceGroup)
{
    /// <summary>`item_info` block for an item reward — the ready-made
    /// item text (name, desc, value).</summary>
    public ItemInfo? ItemInfo { get; init; }

    internal static List<QuestReward> Read(in JsonElement quest)
    {
        // The quest must be a JSON object, because TryGetProperty throws on other kinds; both
        // callers check this before calling. A missing or non-array `rewards` gives an empty list.
        if (!quest.TryGetProperty("rewards", out var rewards) ||
            rewards.ValueKind != JsonValueKind.Array)
            return new List<QuestReward>();

        var list = new List<QuestReward>();
        foreach (var entry in rewards.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            list.Add(new QuestReward(
                Kind: QuestJsonFields.ReadString(entry, "kind"),
                Payload: QuestJsonFields.ReadString(entry, "payload"),
                ChoiceGroup: QuestJsonFields.ReadInt32(entry, "choice_group") ?? 0)
            {
                ItemInfo = ItemInfoPayload.ReadProperty(entry, "item_info"),
            });
        }
        return list;
    }

    /// <summary>True when one of several alternatives (choice a-b-c).</summary>
    public bool IsChoice => ChoiceGroup > 0;

    /// <summary>Display line for the reward; item and craft xp payloads
    /// are `name/count`.</summary>
    public string Preview
    {
        get
        {
            // This runs for every kind but only item and craft_xp use the result; the other kinds
            // format the raw Payload.
            var (name, count) = SplitPayload();
            // An item with count 0 or 1 shows the bare name, and craft_xp with count 0 shows no xp
            // text. An unknown kind falls back to "kind payload".
            return Kind switch
            {
                "skill_book" => $"Choose one bound {Payload} skill book",
                "gold" => $"{(Payload.Length > 0 ? Payload : "0")} Gold",
                "item" => count > 1
                    ? $"{name} x{count.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                    : name,
                "craft_xp" => count > 0
                    ? $"{name} +{count.ToString(System.Globalization.CultureInfo.InvariantCulture)} craft xp"
                    : name,
                _ => Payload.Length > 0 ? $"{Kind} {Payload}" : Kind,
            };
        }
    }

    /// <summary>Payload `name/count` split; a missing count reads as 0.</summary>
    public (string Name, int Count) SplitPayload()
    {
        var slash = Payload.Split('/', 2);
        // Split at most once, so "Iron Ore/3" gives ("Iron Ore", 3), and "Iron Ore" or "a/b/c"
        // gives a count of 0. A negative number after the slash parses as it stands.
        var count = slash.Length == 2 && int.TryParse(slash[1].Trim(), out var value) ? value : 0;
        return (slash[0].Trim(), count);
    }
}

/// <summary>
/// One objective row: `label` (sink name / drop text) plus
/// `progress`/`count` — `count` 0 rows are yes/no. `item_info` rides
/// item-created objectives (`data.kind` item* / cooking) when the
/// produced item fits the quest bag — the same block the loot, craft
/// and machine messages carry.
/// </summary>
public sealed record QuestObjective(string Label, int Progress, int Count)
{
    /// <summary>Ready-made item text for the objective row.</summary>
    public ItemInfo? ItemInfo { get; init; }
}

/// <summary>
/// The active quest log entry (`quests` key, `ok` responses, `actor_quest`
/// start/repeat broadcasts). New wires carry `npc_name` and the quest's
/// own reward rows; an empty npc means nobody in the room issued it,
/// `Rewards` is empty on older servers.
/// </summary>
public sealed record ActiveQuest(
    string Name,
    string Title,
    string JournalText,
    bool TurnInReady,
    IReadOnlyList<QuestObjective> Objectives)
{
    /// <summary>Issuing NPC's name; empty when it names nobody.</summary>
    public string NpcName { get; init; } = "";

    /// <summary>The quest's own reward rows (choice groups intact).</summary>
    public IReadOnlyList<QuestReward> Rewards { get; init; } = Array.Empty<QuestReward>();
}

/// <summary>
/// Decoder for the `quests` key: the actor's quest
/// log — one record per accepted quest across both repeatability classes.
/// </summary>
public static class QuestsPayload
{
    public static IReadOnlyList<ActiveQuest> Parse(string? json)
    {
        // Null or empty input returns an empty list without parsing.
        if (string.IsNullOrEmpty(json)) return Array.Empty<ActiveQuest>();
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("quests", out var quests) ||
                quests.ValueKind != JsonValueKind.Array)
                return Array.Empty<ActiveQuest>();

            var list = new List<ActiveQuest>();
            foreach (var entry in quests.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                var name = QuestJsonFields.ReadString(entry, "name");
                if (name.Length == 0) continue;
                list.Add(new ActiveQuest(
                    Name: name,
                    Title: QuestJsonFields.ReadString(entry, "title"),
                    JournalText: QuestJsonFields.ReadString(entry, "journal_text"),
                    TurnInReady: entry.TryGetProperty("turn_in_ready", out var ready) &&
                        ready.ValueKind == JsonValueKind.True,
                    Objectives: Objectives(entry))
                {
                    NpcName = QuestJsonFields.ReadString(entry, "npc_name"),
                    Rewards = QuestReward.Read(entry),
                });
            }
            return list;
        }
        catch (JsonException)
        {
            return Array.Empty<ActiveQuest>();
        }
    }

    /// <summary>
    /// The quest must be a JSON object; the caller checks this at the top of its loop. A missing or
    /// non-array `objectives` gives an empty list, not null.
    /// </summary>
    private static List<QuestObjective> Objectives(in JsonElement quest)
    {
        var list = new List<QuestObjective>();
        if (quest.TryGetProperty("objectives", out var array) &&
            array.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in array.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                list.Add(new QuestObjective(
                    Label: QuestJsonFields.ReadString(entry, "label"),
                    Progress: QuestJsonFields.ReadInt32(entry, "progress") ?? 0,
                    Count: QuestJsonFields.ReadInt32(entry, "count") ?? 0)
                {
                    ItemInfo = ItemInfoPayload.ReadProperty(entry, "item_info"),
                });
            }
        }
        return list;
    }
}
