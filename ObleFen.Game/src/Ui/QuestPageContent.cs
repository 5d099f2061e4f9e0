/*
 * Lays out a quest page for a fixed width as a flat list of positioned entries, moving a shared
 * vertical cursor down as each block is appended. Build is the entry point. It writes either an
 * empty-page message or, in order, the refusal, the ready notice, the story, the objectives and
 * the rewards. Text is wrapped through the font's measure; counted objectives wrap narrower, and
 * reward tiles sit in columns whose row height grows to fit the tallest tile. Height is the final
 * cursor value, the total height of the content.
 */
using Microsoft.Xna.Framework;
using ObleFen.Assets;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Ui;

internal sealed class QuestPageContent
{
    private const int LineHeight = 16;
    private const int SectionGap = 20;
    private const int LabelGap = 6;
    private const int ParagraphGap = 8;
    private const int RewardTileGap = 8;
    private const int RewardColumnWidth = 220;
    private const int RewardTileHeight = 56;
    private const int ChoiceTagSpace = 20;
    private const int ProgressTextClearance = 176;
    private readonly List<QuestPageEntry> _entries;
    private readonly BitmapFont _font;
    private readonly int _width;
    /// <summary>
    /// Y coordinate for the next entry; every Add method places entries here and then advances it,
    /// so the blocks must be added in page order.
    /// </summary>
    private int _y;

    public QuestPageContent(int width, BitmapFont font)
    {
        _width = width;
        _font = font;
        _entries = [];
    }

    public IReadOnlyList<QuestPageEntry> Entries => _entries;

    public int Height => _y;

    public static QuestPageContent Build(
        QuestPageModel? page,
        int width,
        BitmapFont font,
        string refusal)
    {
        var content = new QuestPageContent(width, font);
        if (page == null)
        {
            content.AddText("No quests available here right now.");
            return content;
        }
        // An empty refusal string means there is no refusal, so nothing is written for it.
        if (refusal.Length > 0)
        {
            content.AddText(refusal, refusal: true);
            content._y += ParagraphGap;
        }
        if (page.ReadyToTurnIn)
        {
            // The return-to suffix is added only when an NPC name is present.
            string destination = page.Details.NpcName.Length > 0 ? " — Return to " + page.Details.NpcName : "";
            content.AddText("Ready to turn in" + destination, heading: true, readyNotice: true);
            content._y += ParagraphGap;
        }
        content.AddText(page.Story);
        content.AddObjectives(page);
        content.AddRewards(page);
        return content;
    }

    private void AddObjectives(QuestPageModel page)
    {
        if (page.Details.GoalSummary.Length == 0 && page.Details.Objectives.Count == 0) { return; }
        _y += SectionGap;
        AddText("Quest Objectives", heading: true);
        _y += LabelGap;
        if (page.Details.GoalSummary.Length > 0)
        {
            AddText(page.Details.GoalSummary);
            _y += ParagraphGap;
        }
        if (page.Details.Objectives.Count == 0) { return; }
        // Step headers appear only when the objectives span more than one stage; a new header
        // starts whenever the stage changes between neighbouring objectives. For example, stages
        // 0,0,1 on an offer give "Step 1" and then "Step 2 — later step".
        int firstStage = page.Details.Objectives[0].Stage;
        int displayedStage = -1;
        bool headers = page.Details.Objectives.Any(o => o.Stage != firstStage);
        foreach (QuestStageObjective objective in page.Details.Objectives)
        {
            if (displayedStage != objective.Stage)
            {
                displayedStage = objective.Stage;
                if (headers)
                {
                    _y += LabelGap;
                    AddText($"Step {displayedStage + 1}" + (page.IsOffer && displayedStage > firstStage ? " — later step" : ""), heading: true);
                }
            }
            // Counted objectives leave their counter out of the label and wrap
            // ProgressTextClearance narrower, keeping that space free on each row. Only their last
            // wrapped row carries the objective itself.
            bool countsProgress = objective.Count > 0 && objective.Type != "talk";
            string label = ObjectiveLabel(objective, page.MarkCompletedObjectives, !countsProgress);
            int wrapWidth = countsProgress
                ? Math.Max(1, _width - ProgressTextClearance)
                : _width;
            List<WrappedTextRow> rows = TextWrap.SourceRows(label, value => _font.Measure(value, 1), wrapWidth);
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                _entries.Add(new QuestPageEntry(
                    new Rectangle(0, _y, _width, LineHeight),
                    rows[rowIndex].Text)
                {
                    IsCountedObjective = countsProgress,
                    Objective = countsProgress && rowIndex == rows.Count - 1 ? objective : null
                });
                _y += LineHeight;
            }
        }
    }

    private void AddRewards(QuestPageModel page)
    {
        if (page.ChoiceGroups.Count == 0 && page.AlwaysRewards.Count == 0) { return; }
        _y += SectionGap;
        AddText("Rewards", heading: true);
        _y += ParagraphGap;
        foreach (IReadOnlyList<TurnInReward> choice in page.ChoiceGroups)
        {
            AddText("You will be able to choose one of these rewards:");
            _y += LabelGap;
            AddRewardTiles(choice);
            _y += ParagraphGap;
        }
        if (page.AlwaysRewards.Count > 0)
        {
            AddText("You will also receive:");
            _y += LabelGap;
            AddRewardTiles(page.AlwaysRewards);
        }
    }

    private void AddRewardTiles(IReadOnlyList<TurnInReward> rewards)
    {
        // With a width of 500 this gives 500/220 = 2 columns and tiles (500 − 8)/2 = 246 wide; a
        // width under 220 still gives one full-width column.
        int columns = Math.Max(1, _width / RewardColumnWidth);
        int tileWidth = (_width - RewardTileGap * (columns - 1)) / columns;
        for (int start = 0; start < rewards.Count; start += columns)
        {
            AddRewardRow(rewards, start, columns, tileWidth);
        }
    }

    private void AddRewardRow(
        IReadOnlyList<TurnInReward> rewards,
        int start,
        int columns,
        int tileWidth)
    {
        var row = new List<QuestPageEntry>();
        // A row is at least RewardTileHeight tall. A tile needs one line per wrapped row plus one
        // extra line, plus ChoiceTagSpace for choice rewards: a choice label wrapped to 3 rows
        // needs 3·16 + 16 + 20 = 84.
        int rowHeight = RewardTileHeight;
        for (int column = 0; column < columns && start + column < rewards.Count; column++)
        {
            TurnInReward turnInReward = rewards[start + column];
            QuestReward reward = turnInReward.Reward;
            string text = RewardLabel(reward);
            Rectangle rect = new(column * (tileWidth + RewardTileGap), _y, tileWidth, RewardTileHeight);
            Rectangle textRect = QuestPageLayout.RewardTextBounds(rect);
            List<WrappedTextRow> textRows = TextWrap.SourceRows(text, value => _font.Measure(value, 1), textRect.Width);
            rowHeight = Math.Max(
                rowHeight,
                textRows.Count * LineHeight + LineHeight + (reward.IsChoice ? ChoiceTagSpace : 0));
            row.Add(new QuestPageEntry(rect, text, Reward: turnInReward)
            {
                RewardTextRows = textRows.Select(line => line.Text).ToArray()
            });
        }
        // Tiles are collected first and added only after the whole row has been measured, so every
        // tile in the row gets the row's final height.
        foreach (QuestPageEntry entry in row)
        {
            _entries.Add(entry with { Rect = entry.Rect with { Y = _y, Height = rowHeight } });
        }
        _y += rowHeight + RewardTileGap;
    }

    /// <summary>
    /// Each wrapped row becomes its own entry, LineHeight·scale tall, carrying the heading, refusal
    /// and ready-notice flags.
    /// </summary>
    private void AddText(
        string text,
        int scale = 1,
        bool heading = false,
        bool refusal = false,
        bool readyNotice = false)
    {
        var rows = TextWrap.SourceRows(text, value => _font.Measure(value, scale), _width);
        foreach (WrappedTextRow row in rows)
        {
            _entries.Add(new QuestPageEntry(new Rectangle(0, _y, _width, LineHeight * scale), row.Text, scale, heading)
            {
                IsRefusal = refusal,
                IsReadyNotice = readyNotice
            });
            _y += LineHeight * scale;
        }
    }

    private static string ObjectiveLabel(
        QuestStageObjective objective,
        bool markCompleted,
        bool includeCounter)
    {
        // With no label, the text falls back to the objective's type and target.
        string description = objective.Label.Length > 0
            ? objective.Label
            : $"{objective.Type} {objective.Target}";
        // A talk objective with a count of 1 never shows a counter. It is marked complete once its
        // progress reaches 1, even when markCompleted is false.
        bool singleTalk = objective.Type == "talk" && objective.Count == 1;
        string counter = singleTalk || !includeCounter
            ? description
            : $"{description}  {objective.Progress}/{objective.Count}";
        // Other objectives are marked complete only when markCompleted is set and progress ≥ count
        // > 0. For example, a talk objective with progress 2 of 2 gives "label  2/2 (complete)".
        bool complete = (singleTalk || markCompleted)
                && objective.Count > 0
                && objective.Progress >= objective.Count;
        return counter + (complete ? " (complete)" : "");
    }

    private static string RewardLabel(QuestReward reward)
    {
        // Non-item rewards show their preview text. Item rewards show "name xN", with N shown as
        // at least 1 and formatted with the invariant culture.
        if (reward.Kind != "item") { return reward.Preview; }
        (string item, int count) = reward.SplitPayload();
        return item + " x" + Math.Max(1, count).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// One positioned piece of the page. AddRewardRow copies entries through with-expressions to
/// rewrite their Y and Height.
/// </summary>
public sealed record QuestPageEntry(
    Rectangle Rect,
    string Text,
    int Scale = 1,
    bool Heading = false,
    TurnInReward? Reward = null)
{
    /// <summary>
    /// Wrapped lines of a reward label, measured against the width of the tile's text bounds.
    /// </summary>
    public IReadOnlyList<string> RewardTextRows { get; init; } = [];
    public QuestStageObjective? Objective { get; init; }
    public bool IsCountedObjective { get; init; }
    public bool IsReadyNotice { get; init; }
    public bool IsRefusal { get; init; }
}
