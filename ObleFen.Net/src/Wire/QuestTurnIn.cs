using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>One stage objective in a live quest: what to do (type/label/target), need, and progress.</summary>
/// <param name="Stage">The stage it belongs to.</param>
/// <param name="Type">The objective kind (e.g. <c>gather</c>, <c>kill</c>, <c>discover</c>).</param>
/// <param name="Label">Display label (the item/mob plus a 🌐 when it is an off-map target).</param>
/// <param name="Target">The target name as written in the quest.</param>
/// <param name="Count">The needed count.</param>
/// <param name="Progress">The progress so far.</param>
public sealed record QuestStageObjective(
    int Stage, string Type, string Label, string Target, int Count, int Progress)
{
    /// <summary>The item info read from the objective's <c>item_info</c>, if any.</summary>
    public ItemInfo ItemInfo { get; init; }

    /// <summary>
    /// Missing or non-array "objectives" gives an empty list, and non-object entries are skipped. A
    /// missing stage, count or progress reads as 0.
    /// </summary>
    internal static IReadOnlyList<QuestStageObjective> Read(JsonElement quest)
    {
        // A quest without objectives is a normal case, not an error, so this returns empty instead
        // of throwing.
        if (!quest.TryGetProperty("objectives", out var raw) || raw.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var outList = new List<QuestStageObjective>();
        foreach (var item in raw.EnumerateArray())
        {
            // Skipping one malformed entry keeps the well-formed objectives around it.
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            outList.Add(new QuestStageObjective(
                QuestJsonFields.ReadInt32(item, "stage") ?? 0,
                QuestJsonFields.ReadString(item, "type"),
                QuestJsonFields.ReadString(item, "label"),
                QuestJsonFields.ReadString(item, "target"),
                QuestJsonFields.ReadInt32(item, "count") ?? 0,
                QuestJsonFields.ReadInt32(item, "progress") ?? 0)
            {
                ItemInfo = ItemInfoPayload.ReadProperty(item, "item_info"),
            });
        }

        return outList;
    }
}

/// <summary>A quest a quest-giver can hand in — from the <c>quests</c> section of the verb response.</summary>
/// <param name="Name">The quest's internal name (what the <c>.complete</c> verb names).</param>
/// <param name="Title">The quest's title.</param>
/// <param name="Ready">True when its objectives are met and the visible bit is up.</param>
/// <param name="Text">What the giver says: the complete text when <see cref="Ready"/>, otherwise the incomplete text.</param>
/// <param name="Rewards">The rewards, each with its ordinal index; choose exactly one per choice group.</param>
public sealed record TurnInQuest(
    string Name, string Title, bool Ready, string Text, IReadOnlyList<TurnInReward> Rewards)
{
    /// <summary>The journal entry behind this row; <see cref="QuestDetails.Empty"/> unless set.</summary>
    public QuestDetails Details { get; init; } = QuestDetails.Empty;
}

/// <summary>One reward as listed in a turn-in, with its ordinal.</summary>
/// <param name="Index">The 0-based ordinal — the <c>index</c> in the <c>.complete</c> verb.</param>
/// <param name="Reward">The reward kind, payload, and choice group.</param>
public sealed record TurnInReward(int Index, QuestReward Reward);

/// <summary>Parses the <c>quests</c> section of the quest-action (verb) response.</summary>
public static class QuestTurnIn
{
    /// <summary>Parses the verb response JSON into the <c>quests</c> list, read verbatim from the server.</summary>
    /// <param name="json">The line's content, or null/blank.</param>
    /// <returns>The turn-ins, or empty when the line carries none.</returns>
    public static IReadOnlyList<TurnInQuest> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        // Only JsonException is caught, so malformed text gives an empty list, while other
        // exceptions still reach the caller.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Any other root shape, or a "quests" that is not an array, means the line carries no
            // turn-ins.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("quests", out var list)
                || list.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            var outList = new List<TurnInQuest>();
            foreach (var raw in list.EnumerateArray())
            {
                if (raw.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var name = QuestJsonFields.ReadString(raw, "name");
                // The name is what the .complete verb sends back, so a row without one could never
                // be handed in and is dropped.
                if (name.Length == 0)
                {
                    continue;
                }

                // Only a JSON literal true counts as ready. A string "true", a 1, or a missing
                // field all read as not ready.
                var ready = raw.TryGetProperty("turn_in_ready", out var readyEl)
                            && readyEl.ValueKind == JsonValueKind.True;
                outList.Add(new TurnInQuest(
                    Name: name,
                    Title: QuestJsonFields.ReadString(raw, "title"),
                    Ready: ready,
                    Text: QuestJsonFields.ReadString(raw, ready ? "complete_text" : "incomplete_text"),
                    Rewards: Rewards(raw))
                {
                    Details = QuestDetails.Read(raw),
                });
            }

            return outList;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static List<TurnInReward> Rewards(JsonElement quest)
    {
        var outList = new List<TurnInReward>();
        if (!quest.TryGetProperty("rewards", out var raw) || raw.ValueKind != JsonValueKind.Array)
        {
            return outList;
        }

        foreach (var item in raw.EnumerateArray())
        {
            // A reward without an integer "idx", or with a negative one, is dropped. Index keeps
            // the server's value, not the list position, so after a drop the indices can have gaps
            // (e.g. 0, 2).
            if (item.ValueKind != JsonValueKind.Object || QuestJsonFields.ReadInt32(item, "idx") is not { } index
                || index < 0)
            {
                continue;
            }

            outList.Add(new TurnInReward(index, new QuestReward(
                    QuestJsonFields.ReadString(item, "kind"),
                    QuestJsonFields.ReadString(item, "payload"),
                    QuestJsonFields.ReadInt32(item, "choice_group") ?? 0)
                {
                    ItemInfo = ItemInfoPayload.ReadProperty(item, "item_info"),
                }));
        }

        return outList;
    }
}
