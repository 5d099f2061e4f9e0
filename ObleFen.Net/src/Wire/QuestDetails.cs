// Value objects parsed from a `quests` wire entry: the giving npc, the goal
// text, and the active stage's objective set.

using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>The quest-detail fields of one <c>quests</c> entry. Every string
/// field defaults to empty when absent or malformed.</summary>
public sealed record QuestDetails(string NpcName, string NpcSprite, string GoalSummary,
                                  IReadOnlyList<QuestStageObjective> Objectives)
{
    /// <summary>Reads the detail fields off one <c>quests</c> entry object.</summary>
    internal static QuestDetails Read(JsonElement quest) => new(
        QuestJsonFields.ReadString(quest, "npc_name"),
        QuestJsonFields.ReadString(quest, "npc_sprite"),
        QuestJsonFields.ReadString(quest, "goal_summary"),
        QuestStageObjective.Read(quest));

    /// <summary>
    /// Shared instance for a quest with no details: every string is empty and there are no
    /// objectives, matching the fallback Read uses for missing string fields.
    /// </summary>
    public static QuestDetails Empty { get; } =
        new("", "", "", Array.Empty<QuestStageObjective>());
}
