/*
 * Turns offered, accepted and turn-in quests into one page model. Each has a title that falls back
 * to the name when empty, body text, details, rewards that are always given, and ordered choice
 * groups. Journal quests rebuild their details from their objectives, copy whether the quest is
 * ready to turn in, and mark completed objectives.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Game.Ui;

/// <summary>
/// The page's source document, normalised from the three quest shapes
/// (available / journal / turn-in) so one layout serves them all.
/// </summary>
public sealed class QuestPageModel
{
    public bool IsOffer { get; }
    public bool ReadyToTurnIn { get; private init; }
    public bool MarkCompletedObjectives { get; private init; }
    public string Title { get; }
    public string Story { get; }
    public QuestDetails Details { get; }
    /// <summary>
    /// Any non-empty sprite name gets the "-F1-S" suffix; a null or empty sprite gives "".
    /// </summary>
    public string PortraitKey => Details.NpcSprite is [..] sprite and not "" ? $"{sprite}-F1-S" : "";
    public IReadOnlyList<TurnInReward> AlwaysRewards { get; }
    public IReadOnlyList<IReadOnlyList<TurnInReward>> ChoiceGroups { get; }

    private QuestPageModel(
        string title, string story, QuestDetails details,
        IReadOnlyList<TurnInReward> rewards, bool isOffer)
    {
        IsOffer = isOffer;
        Title = title;
        Story = story;
        Details = details;
        // Rewards without IsChoice keep their input order.
        AlwaysRewards = rewards.Where(r => !r.Reward.IsChoice).ToArray();
        // Choice rewards are grouped by ChoiceGroup and the groups are sorted by key ascending;
        // within a group, input order is kept.
        ChoiceGroups = rewards.Where(r => r.Reward.IsChoice)
            .GroupBy(r => r.Reward.ChoiceGroup)
            .OrderBy(g => g.Key)
            .Select(g => (IReadOnlyList<TurnInReward>)g.ToArray())
            .ToArray();
    }

    /// <summary>The document's heading: the quest's own title, else its name.</summary>
    public static string DisplayTitle(string name, string title)
        => title is [_, ..] ? title : name;

    /// <summary>
    /// Each offered reward is wrapped with its position in the list as its index, while turn-in
    /// rewards are used as given.
    /// </summary>
    public static QuestPageModel FromOffer(OfferedQuest quest)
        => new(DisplayTitle(quest.Name, quest.Title), quest.OfferText, quest.Details,
            quest.Rewards.Select((r, i) => new TurnInReward(i, r)).ToArray(), true);

    /// <summary>
    /// An accepted quest. The journal body is the stage's own
    /// <c>journal_progress</c> text.
    /// </summary>
    public static QuestPageModel FromJournal(ActiveQuest quest)
        => new(DisplayTitle(quest.Name, quest.Title), quest.JournalText,
            new(quest.NpcName, "", "",
                quest.Objectives.Select(o => new QuestStageObjective(0, "", o.Label, "", o.Count, o.Progress)
                    { ItemInfo = o.ItemInfo }).ToArray()),
            quest.Rewards.Select((r, i) => new TurnInReward(i, r)).ToArray(), false)
    {
        // Only the journal factory sets these two flags; the other factories leave them false.
        ReadyToTurnIn = quest.TurnInReady,
        MarkCompletedObjectives = true,
    };

    public static QuestPageModel FromTurnIn(TurnInQuest quest)
        => new(DisplayTitle(quest.Name, quest.Title), quest.Text, quest.Details, quest.Rewards, false);

    /// <summary>
    /// A single shared instance with empty details and no rewards.
    /// </summary>
    public static QuestPageModel EmptyJournal { get; } = new(
        "No active quests.", "Only active quests appear here.",
        QuestDetails.Empty, [], false);
}
