/*
 * Shows the quest turn-in dialogue held by a shared feature object and turns clicks and keys on it
 * into outgoing messages. On each focused update it reads the feature's current snapshot. A
 * different snapshot object resets the whole page, while a changed selection on the same snapshot
 * resets only the body, so the last snapshot and selection are kept for that comparison. Update
 * builds the page model through a cache and Draw only reads it, both laying the page out from the
 * same bounds, model, quest count and refusal.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

public sealed class QuestTurnInWindow : QuestPageWindow, IServerWindow
{
    private readonly WorldFlow _flow;
    private readonly QuestTurnInFeature _feature;
    /// <summary>
    /// Snapshot seen on the previous update, compared by reference, so a new dialogue object counts
    /// as a new dialogue even if its contents are equal.
    /// </summary>
    private QuestTurnInDialogue? _lastDialogue;
    private int _lastSelected = -1;
    /// <summary>
    /// Produces page models from the selected turn-in quest with QuestPageModel.FromTurnIn; Update
    /// fills it and Read serves Draw.
    /// </summary>
    private readonly QuestPageModelCache<TurnInQuest> _models = new(QuestPageModel.FromTurnIn);

    /// <summary>
    /// Fetches the feature from the flow's window features, so this window shares its state with
    /// everything else holding that feature.
    /// </summary>
    public QuestTurnInWindow(UiContext ui, WorldFlow flow)
        : this(ui, flow, flow.WindowFeatures.Get<QuestTurnInFeature>())
    {
    }

    private QuestTurnInWindow(UiContext ui, WorldFlow flow, QuestTurnInFeature feature)
        : base(ui, false, feature)
    {
        _flow = flow;
        _feature = feature;
    }

    /// <summary>
    /// Unfocused frames return null without running Update, so snapshot and selection changes are
    /// only noticed on the next focused frame.
    /// </summary>
    OutgoingMessage? IServerWindow.Update(PointerTracker pointer, KeyTracker keys, bool focused)
        => focused ? Update(pointer, _flow, keys) : null;

    void IServerWindow.Draw(SpriteBatch batch, bool focused) => Draw(batch, _flow, focused);
    public override string Key => "questturnin";

    public OutgoingMessage? Update(PointerTracker pointer, WorldFlow flow, KeyTracker keys = default)
    {
        // A new snapshot object means a new dialogue, so the whole page resets.
        var dialogue = _feature.Snapshot;
        if (!ReferenceEquals(dialogue, _lastDialogue))
        {
            Page.Reset();
        }
        else
        {
            // Same dialogue but the selection moved since the last frame, so only the body resets.
            int? selected = dialogue?.Selected;
            if (selected != _lastSelected)
            {
                Page.ResetBody();
            }
        }
        // Recorded before the open check, so a change that happens while the window is closed
        // still counts as seen.
        _lastDialogue = dialogue;
        _lastSelected = dialogue?.Selected ?? -1;
        if (!Open || dialogue is null)
        {
            return null;
        }
        // The model must be current before Page.Update lays out and hit-tests the page.
        QuestPageModel model = _models.Update(dialogue.Quest);
        (int? index, int? reward, bool complete, bool close) = Page.Update(
            pointer, keys, Bounds, model, dialogue.Quests.Count, dialogue.Refusal);
        // Only one action is taken per frame, in this order of precedence: close, complete, pick a
        // quest, pick a reward.
        if (close)
        {
            Close();
        }
        else if (complete)
        {
            // The message that Complete returns is passed up for the caller to send.
            return dialogue.Complete();
        }
        else if (index is not null)
        {
            dialogue.SelectQuest(index.Value);
            // Resetting and recording here stops the check near the top of the next Update from
            // resetting the body a second time.
            if (dialogue.Selected != _lastSelected)
            {
                Page.ResetBody();
                _lastSelected = dialogue.Selected;
            }
            // Refreshes the cache for the newly selected quest so that Draw's Read sees it.
            _models.Update(dialogue.Quest);
        }
        else if (reward is not null)
        {
            dialogue.PickReward(reward.Value);
        }
        return null;
    }

    public void Draw(SpriteBatch batch, WorldFlow flow, bool hoverAllowed = true)
    {
        Draw(new SpriteBatchUiCanvas(Ui, batch), flow, hoverAllowed);
    }

    public void Draw(IUiCanvas canvas, WorldFlow flow, bool hoverAllowed = true)
    {
        if (!Open || _feature.Snapshot is not { } dialogue)
        {
            return;
        }
        // Read rather than Update: drawing uses the model that Update last prepared.
        QuestPageModel model = _models.Read(dialogue.Quest);
        QuestPageLayout layout = Page.Layout(Bounds, model, dialogue.Quests.Count, dialogue.Refusal);
        Page.DrawContent(canvas, flow, model, layout, dialogue, hoverAllowed);
        Page.DrawQuestList(canvas, layout, dialogue.Quests, dialogue.Selected,
            quest => QuestPageModel.DisplayTitle(quest.Name, quest.Title));
        DrawControls(canvas, flow, dialogue, layout, hoverAllowed);
    }

    /// <summary>
    /// Draws only the buttons, recomputing the layout from the same inputs that Draw uses.
    /// </summary>
    public void DrawControls(IUiCanvas canvas, WorldFlow flow)
    {
        if (!Open || _feature.Snapshot is not { } dialogue)
        {
            return;
        }
        DrawControls(
            canvas,
            flow,
            dialogue,
            Page.Layout(Bounds, _models.Read(dialogue.Quest), dialogue.Quests.Count, dialogue.Refusal),
            hoverAllowed: true);
    }

    private void DrawControls(
        IUiCanvas canvas,
        WorldFlow flow,
        QuestTurnInDialogue dialogue,
        QuestPageLayout layout,
        bool hoverAllowed = true)
    {
        // The Complete button shows "Waiting..." while the dialogue is pending, and CanComplete
        // decides whether it is enabled.
        Page.DrawControls(canvas, layout, dialogue.Pending ? "Waiting..." : "Complete", "Close", dialogue.CanComplete, flow, hoverAllowed);
    }
}
