/*
 * Builds a fixed quest-offer screen for a given state string. A WorldFlow for a sample hero on a
 * small town map is fed a canned QuestOffer payload chosen by that state, and a QuestOfferWindow
 * reading from the same flow is centred and shown. Each frame, Update passes input to the window
 * along with the flow. Draw paints a backdrop, an NPC slot with a "Quest" button, and then the
 * window on top.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Scenes;

/// <summary>
/// Hosts the quest-offer dialog over the map so it reads as it would in play.
/// </summary>
public sealed class QuestOfferDemoScene : IScene
{
    public QuestOfferDemoScene(UiContext ui, string state)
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
        // Any state not listed, null included, falls to the single-quest fixture. "quest-empty"
        // sends an empty quests object, so the dialog opens with nothing to offer.
        string payload = state switch
        {
            "quest-multi" => SeveralQuests,
            "quest-long" => ManyQuests(),
            "quest-empty" => "{\"quests\":{}}",
            _ => OneQuest,
        };
        // The offer is handled before the window is built, so the window is created over a flow
        // that already holds the quests.
        _flow.Handle("QuestOffer", "system.script", payload);
        if (state == "quest-multi")
        {
            // For "quest-multi" the scene accepts one quest and then feeds a refusal naming that
            // same quest, so the rejection reason is on screen when the scene opens. The accept
            // has to come before the reply.
            _flow.WindowFeatures.Get<QuestOfferFeature>().Accept("rats_cellar");
            _flow.Handle("quests/accept", "system.script", "{\"ok\":false,\"quest\":\"rats_cellar\",\"reason\":\"You are not ready for that quest yet!\"}");
        }
        _window = new QuestOfferWindow(ui, _flow);
        // Centres the window on the logical screen. For example, a 400-wide window on a 1280-wide
        // screen is placed at x = (1280 - 400) / 2 = 440.
        _window.Position = new Point((FenvofenGame.LogicalWidth - _window.Size.X) / 2, (FenvofenGame.LogicalHeight - _window.Size.Y) / 2);
        _window.Show();
    }

    /// <summary>
    /// Returning itself means this scene never hands off to another.
    /// </summary>
    public IScene NextScene() => this;

    public void Update(KeyTracker keys, PointerTracker pointer) =>
        _window.Update(pointer, _flow, keys);

    public void OnTextInput(char character)
    {
    }

    public void Draw(SpriteBatch batch)
    {
        var theme = _ui.Theme;
        theme.DrawNineSlice(batch, "ui.backdrop", new Rectangle(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);
        var npc = new Rectangle(120, 588, 32, 48);
        theme.DrawNineSlice(batch, "ui.slot.filled", npc, Color.White);
        // The button is 64 wide and centred 30 pixels above the NPC slot. With the slot at (120,
        // 588, 32, 48) its centre x is 136, so the button sits at x 104, y 558.
        var button = new Rectangle(npc.Center.X - 32, npc.Y - 30, 64, 18);
        theme.DrawNineSlice(batch, "ui.button.normal", button, Color.White);
        _ui.TextCentered(batch, "Quest", button.Center.X, button.Center.Y - 6, Color.White);
        // The window is drawn last so it covers the backdrop and the NPC.
        _window.Draw(batch, _flow, hoverAllowed: true);
    }

    private static readonly string OneQuest = DemoFixtures.Read("quest-offer");
    private static readonly string SeveralQuests = DemoFixtures.Read("quest-offer-multiple");

    private readonly UiContext _ui;
    private readonly WorldFlow _flow;
    private readonly QuestOfferWindow _window;

    /// <summary>
    /// Builds 14 quest entries as a JSON array. In a $$$ raw string only triple braces interpolate,
    /// so the single braces stay literal JSON. For example, i = 3 yields name "errand_3" with the
    /// title "Errand 3 of Fourteen".
    /// </summary>
    private static string ManyQuests()
    {
        string[] titles = Enumerable.Range(1, 14)
            .Select(i => $$$"""{"name":"errand_{{{i}}}","title":"Errand {{{i}}} of Fourteen","offer_text":"The {{{i}}}th small favour.","rewards":{}}""")
            .ToArray();
        return "{\"quests\":[" + string.Join(",", titles) + "]}";
    }
}
