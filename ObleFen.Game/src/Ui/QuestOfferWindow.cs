/*
 * Shows the server's current quest offer as a list, with the selected quest's page and Accept /
 * Decline buttons, and turns an Accept into the feature's outgoing message. Each update first
 * compares the feature's snapshot by reference and resets the selection and paging when a new
 * offer object arrives. The page model for the selected quest is cached: Update refreshes it and
 * the draw paths only read it. While a reply is pending, the Accept button reads Waiting... and is
 * disabled, and a primary action is ignored.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>
/// The FSO quest-acceptance prompt: the offered quests, the selected one's
/// page, and Accept / Decline. Accepting answers with the selected quest's
/// name; the server decides what follows.
/// </summary>
public sealed class QuestOfferWindow : QuestPageWindow, IServerWindow
{
    private readonly WorldFlow _flow;
    private readonly QuestOfferFeature _feature;
    private readonly QuestPageModelCache<OfferedQuest> _models = new(QuestPageModel.FromOffer);
    private object? _lastOffer;
    private int _selected;

    public QuestOfferWindow(UiContext ui, WorldFlow flow)
        : this(ui, flow, flow.WindowFeatures.Get<QuestOfferFeature>()) { }

    private QuestOfferWindow(UiContext ui, WorldFlow flow, QuestOfferFeature feature) : base(ui, false, feature)
    {
        _flow = flow;
        _feature = feature;
    }

    /// <summary>
    /// An unfocused window neither reads input nor sends. A non-null quest name from Update becomes
    /// the feature's accept message.
    /// </summary>
    OutgoingMessage? IServerWindow.Update(PointerTracker pointer, KeyTracker keys, bool focused)
    {
        if (!focused)
        {
            return null;
        }
        string? response = Update(pointer, _flow, keys);
        return response is null ? null : _feature.Accept(response);
    }

    void IServerWindow.Draw(SpriteBatch batch, bool focused) => Draw(batch, _flow, focused);
    public override string Key => "questoffer";

    public string? Update(PointerTracker pointer, WorldFlow flow, KeyTracker keys = default)
    {
        // The comparison is by reference, so a new snapshot object restarts at the first quest and
        // resets the page even if its content is equal.
        if (!ReferenceEquals(_feature.Snapshot, _lastOffer))
        {
            _lastOffer = _feature.Snapshot;
            _selected = 0;
            Page.Reset();
        }
        if (Open && _feature.Snapshot is { } offer)
        {
            var selected = Selected(offer);
            var model = _models.Update(selected);
            // Refusal text is passed only when it belongs to the selected quest.
            var result = Page.Update(pointer, keys, Bounds, model, offer.Count, Refusal());
            if (result.Close)
            {
                Close();
            }
            else if (result.Primary && !_feature.Pending)
            {
                return selected?.Name;
            }
            else if (result.Row is { } selectedIndex && selectedIndex != _selected)
            {
                // Changing rows resets the body and refreshes the cached model for the new quest
                // at once, before the next draw reads it.
                _selected = selectedIndex;
                Page.ResetBody();
                _models.Update(Selected(offer));
            }
        }
        return null;
    }

    public void Draw(SpriteBatch batch, WorldFlow flow, bool hoverAllowed = true)
    {
        if (!Open || _feature.Snapshot is not { } offer)
        {
            return;
        }

        var selected = Selected(offer);
        var model = _models.Read(selected);
        var layout = Page.Layout(Bounds, model, offer.Count, Refusal());
        Page.DrawContent(batch, flow, model, layout, null, hoverAllowed);
        Page.DrawQuestList(
            new SpriteBatchUiCanvas(Ui, batch),
            layout,
            offer,
            _selected,
            quest => QuestPageModel.DisplayTitle(quest.Name, quest.Title));
        DrawControls(new SpriteBatchUiCanvas(Ui, batch), flow, layout, hoverAllowed);
    }

    public void DrawControls(IUiCanvas canvas, WorldFlow flow)
    {
        if (!Open || _feature.Snapshot is not { } offer)
        {
            return;
        }

        var selected = Selected(offer);
        DrawControls(canvas, flow, Page.Layout(Bounds, _models.Read(selected), offer.Count, Refusal()));
    }

    private void DrawControls(IUiCanvas canvas, WorldFlow flow, QuestPageLayout layout, bool hoverAllowed = true)
    {
        if (!Open || _feature.Snapshot is not { } offer)
        {
            return;
        }

        var selected = Selected(offer);
        Page.DrawControls(
            canvas,
            layout,
            _feature.Pending ? "Waiting..." : "Accept",
            "Decline",
            selected is not null && !_feature.Pending,
            flow,
            hoverAllowed);
    }

    /// <summary>
    /// This is empty when there is no offer or when the refusal names a quest other than the
    /// selected one.
    /// </summary>
    private string Refusal() => _feature.Snapshot is { } offer && Selected(offer)?.Name == _feature.RefusalQuest
        ? _feature.Refusal
        : "";

    /// <summary>
    /// Clamping keeps an index that runs past the list usable: _selected 4 on a three-quest offer
    /// shows index 2.
    /// </summary>
    private OfferedQuest? Selected(IReadOnlyList<OfferedQuest> offer) =>
        offer.Count == 0 ? null : offer[Math.Clamp(_selected, 0, offer.Count - 1)];
}
