/*
 * Quest journal window that lists active quests beside the selected quest's page and handles
 * selecting and abandoning. It listens to the journal's Changed event to relayout, caches page
 * models per selection, and turns a two-step abandon into an outgoing message from Update. Dispose
 * must be called to detach the event handler.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

public sealed class JournalWindow : QuestPageWindow, IDisposable
{
    private readonly QuestJournal _journal;
    /// <summary>
    /// Name of the last selection seen, used to reset the page body when the selected quest
    /// changes.
    /// </summary>
    private string? _lastSelection;
    private readonly QuestPageModelCache<ActiveQuest> _models = new(QuestPageModel.FromJournal);

    public JournalWindow(UiContext ui, QuestJournal journal) : base(ui, true, null)
    {
        _journal = journal;
        _journal.Changed += RefreshPage;
        RefreshPage();
    }

    public override string Key => "journal";

    /// <summary>
    /// Reads the cached model without rebuilding it; the Update call in RefreshSelection is what
    /// refreshes the cache.
    /// </summary>
    public QuestPageModel PageModel => _models.Read(_journal.Selected) ?? QuestPageModel.EmptyJournal;

    public QuestPageLayout Layout()
    {
        return Page.Layout(Bounds, PageModel, _journal.Entries.Count, "");
    }

    private string Confirmation => _journal.ConfirmingAbandon ? "Abandon the selected quest?" : "";

    public void Toggle()
    {
        if (Open) Close();
        else Show();
    }

    public override void Close()
    {
        base.Close();
        // Any pending abandon confirmation is dropped, so reopening starts at Abandon again.
        _journal.CancelAbandon();
    }

    public void Dispose()
    {
        _journal.Changed -= RefreshPage;
    }

    public OutgoingMessage? Update(PointerTracker pointer, KeyTracker keys = default)
    {
        if (!Open) return null;
        // Refreshing before input lets the page work with the current selection.
        var model = RefreshSelection();
        var (selected, _, abandon, close) = Page.Update(pointer, keys, Bounds, model, _journal.Entries.Count, "");
        if (close)
        {
            // While confirming, a close from the pointer over the Close button means Cancel; any
            // other close signal still closes the window.
            if (_journal.ConfirmingAbandon && Layout().Close.Contains(pointer.X, pointer.Y))
                _journal.CancelAbandon();
            else
                Close();
        }
        else if (abandon && _journal.Selected is not null)
        {
            // The first press only asks for confirmation; the second returns the abandon message
            // for the caller to send.
            if (_journal.ConfirmingAbandon) return _journal.ConfirmAbandon();
            _journal.RequestAbandon();
        }
        else if (selected is { } index)
        {
            _journal.Select(_journal.Entries[index].Name);
            // Run again at once so the body resets for the new selection in this frame.
            RefreshSelection();
        }

        return null;
    }

    private QuestPageModel RefreshSelection()
    {
        if (_lastSelection != _journal.Selected?.Name)
        {
            _lastSelection = _journal.Selected?.Name;
            Page.ResetBody();
        }

        return _models.Update(_journal.Selected) ?? QuestPageModel.EmptyJournal;
    }

    private void RefreshPage()
    {
        Page.RefreshLayout(Bounds, RefreshSelection(), _journal.Entries.Count, "");
    }

    public void Draw(SpriteBatch batch, WorldFlow flow, bool hoverAllowed = true)
    {
        Draw(new SpriteBatchUiCanvas(Ui, batch), flow, hoverAllowed);
    }

    public void Draw(IUiCanvas canvas, WorldFlow flow, bool hoverAllowed = true)
    {
        if (!Open) return;
        var layout = Layout();
        Page.DrawContent(canvas, flow, PageModel, layout, null, hoverAllowed, "JOURNAL");
        Page.DrawQuestList(canvas, layout, _journal.Entries, _journal.SelectedIndex,
            quest => (quest.TurnInReady ? "* " : "") + QuestPageModel.DisplayTitle(quest.Name, quest.Title));
        DrawControls(canvas, flow, hoverAllowed);
    }

    public void DrawControls(IUiCanvas canvas, WorldFlow? flow = null, bool hoverAllowed = true)
    {
        if (!Open) return;
        var layout = Layout();
        if (_journal.ConfirmingAbandon)
        {
            // The prompt fills the gap between the primary and Close buttons, with 8 pixels of
            // margin on each side.
            var prompt = new Rectangle(layout.Primary.Right + 8, layout.Primary.Y,
                layout.Close.X - layout.Primary.Right - 16, layout.Primary.Height);
            canvas.TextClipped(Confirmation, prompt.Center.X - Ui.Font.Measure(Confirmation, 1) / 2,
                prompt.Center.Y - Ui.Font.LineHeight / 2, UiTheme.GoldTint, prompt);
        }

        var hasSelection = _journal.Selected is not null;
        // While confirming, the two buttons are relabelled Confirm and Cancel.
        Page.DrawControls(canvas, layout,
            _journal.ConfirmingAbandon ? "Confirm" : "Abandon",
            _journal.ConfirmingAbandon ? "Cancel" : "Close",
            hasSelection, flow, hoverAllowed, hasSelection);
    }
}
