/*
 * Builds a quest turn-in screen for a given state string. The flow receives a canned QuestTurnIn
 * payload, then a turn-in window and a notice window are placed under one WindowManager. Some
 * states then pick a reward or replay a server reply to set up the view. Update routes input only
 * to whichever of the two windows the manager reports as focused. When the turn-in window returns
 * a request, the scene answers it at once with an ok reply for the current quest and closes the
 * window. Drawing goes through IUiCanvas, so the SpriteBatch overload only wraps the batch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Scenes;

/// <summary>
/// Hosts the turn-in dialog over the map. A request sent by the dialog is answered at once
/// with the server's success reply.
/// </summary>
public sealed class QuestTurnInDemoScene : IScene
{
    public QuestTurnInDemoScene(UiContext ui, string state)
    {
        _ui = ui;
        _flow = new WorldFlow(
            ServerWindowCatalog.Registrations,
            "Hero",
            "MaleGBod",
            "Head1",
            "^Good^",
            MapFileBlob.Parse(string.Join('`', ["x1000y1000", "", "", "L1", "", "", "Town", "||||||||||", string.Join('|', new string[20]), "", ""])),
            400,
            128,
            "",
            "",
            "",
            "");
        string payload;
        // States not matched here, including "turnin-refused" and "turnin-mail", load the ready
        // fixture and are then adjusted further down.
        if (state == "turnin-incomplete")
        {
            payload = Incomplete;
        }
        else if (state is "turnin-choice" or "turnin-picked")
        {
            payload = Choices;
        }
        else if (state == "turnin-empty")
        {
            payload = "{\"quests\":{}}";
        }
        else if (state == "turnin-multi")
        {
            payload = DemoFixtures.Read("quest-turnin-multiple");
        }
        else
        {
            payload = Ready;
        }
        _flow.Handle("QuestTurnIn", "system.script", payload);
        _window = new QuestTurnInWindow(ui, _flow);
        _notice = new QuestTurnInNoticeWindow(ui, _flow);
        // Both windows are registered with one manager so it can track which one is focused.
        // Update relies on that.
        _windows = new WindowManager([_window, _notice]);
        _window.Show();
        if (state == "turnin-picked")
        {
            // "turnin-picked" shares the choice fixture with "turnin-choice", so a reward list
            // exists when the pick is applied.
            _flow.TurnIn.PickReward(5);
        }
        if (state == "turnin-refused")
        {
            // The server refuses the turn-in because the quest ender is out of reach.
            _flow.TurnIn.Complete();
            _flow.Handle("quests/turnIn", "system.script", "{\"ok\":false,\"quest\":\"rat_tails\",\"reason\":\"Move closer to the quest ender!\"}");
        }
        if (state == "turnin-mail")
        {
            // Some rewards went to the mailbox: the dialog closes and the notice shows.
            _flow.TurnIn.Complete();
            _flow.Handle("quests/turnIn", "system.script", "{\"ok\":true,\"quest\":\"rat_tails\",\"message\":\"Some rewards were sent to your mailbox.\"}");
            // Here the scene closes the dialog and opens the notice itself, so the mailbox message
            // is visible as soon as the scene opens.
            _window.Close();
            _notice.Show();
        }
    }

    private static readonly string Ready = DemoFixtures.Read("quest-turnin-ready");
    private static readonly string Choices = DemoFixtures.Read("quest-turnin-choice");
    private static readonly string Incomplete = DemoFixtures.Read("quest-turnin-incomplete");

    private readonly UiContext _ui;
    private readonly WorldFlow _flow;
    private readonly QuestTurnInWindow _window;
    private readonly QuestTurnInNoticeWindow _notice;
    private readonly WindowManager _windows;

    public IScene NextScene() => this;

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        // The manager sees the pointer first, and its Focused result then decides which single
        // window gets this frame's input. If neither window is focused, neither is updated.
        _windows.Update(pointer);
        if (ReferenceEquals(_windows.Focused, _window))
        {
            var sent = _window.Update(pointer, _flow, keys);
            if (sent is not null)
            {
                // The reply goes back on the request's own subject and names the flow's current
                // quest. For a quest named "rat_tails" the body is
                // {"ok":true,"quest":"rat_tails"}.
                _flow.Handle(sent.Subject, "system.script", "{\"ok\":true,\"quest\":\"" + _flow.TurnIn.Quest.Name + "\"}");
                // Closed only after the reply is handled, so the flow has taken the success before
                // the dialog goes away.
                _window.Close();
            }
        }
        else if (ReferenceEquals(_windows.Focused, _notice))
        {
            _notice.Update(pointer);
        }
    }

    public void OnTextInput(char character)
    {
    }

    public void Draw(SpriteBatch batch)
    {
        Draw(new SpriteBatchUiCanvas(_ui, batch));
    }

    public void Draw(IUiCanvas canvas)
    {
        canvas.DrawNineSlice("ui.backdrop", new Rectangle(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);
        var npc = new Rectangle(100, 578, 72, 22);
        canvas.DrawNineSlice("ui.button.normal", npc, Color.White);
        canvas.TextCentered("Turn In", npc.Center.X, npc.Y + 5, Color.White);
        // The notice is drawn after the turn-in window, so it appears on top when both are
        // visible.
        _window.Draw(canvas, _flow, hoverAllowed: true);
        _notice.Draw(canvas, _flow);
    }
}
