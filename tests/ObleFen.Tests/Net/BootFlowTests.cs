/*
 * Tests BootFlow from logon to the world. Once the logon is accepted it asks for the character.
 * Named server pushes then fill in the character, inventory, geometry and NPCs. Only MapFile moves
 * the state to InWorld, with the map and its players set.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Xunit;

namespace ObleFen.Tests.Net;

public sealed class BootFlowTests
{
    [Fact]
    public void BootMessagesReachTheWorld()
    {
        var flow = new BootFlow("Hero");
        Assert.Equal([new OutgoingMessage("users/loadCharacter", "system.script", "X")], flow.OnLogonAccepted());
        Assert.Equal(BootState.LoadingCharacter, flow.State);
        flow.Handle("Server Response", "!!!Hero::MaleGBod-Head1:x5y5-x272y192:20/20#10/10#0/30");
        flow.Handle("zInventory", """{"capacity":30,"items":[{"slot":2,"item":"Potion","count":3,"category":"consumable","effect_kind":"hp_restore","effect_hp_amount":20}]}""");
        // A wrong-typed item invalidates its push, which then does not replace the kept inventory.
        flow.Handle("zInventory", """{"capacity":30,"items":[{"slot":2,"item":"Potion","count":"3"}]}""");
        flow.Handle("zGeometry", """{"cols":17,"rows":12,"layers":[],"collision":{"strict":[]}}""");
        flow.Handle("MapNpcs", "Wizard:208:192:guide:Old Guide:dialogue");
        // Everything but MapFile has arrived, and the state is still loading.
        Assert.Equal(BootState.LoadingCharacter, flow.State);
        // The map fields are joined with backticks: map id first, the name in field seven, and a
        // player entry for Vera in the tenth.
        flow.Handle("MapFile", string.Join('`', "x5y5", "", "", "", "", "", "Town", "Rat:272:224:40:40",
            "mailbox:144:128|sign:208:128", "[Vera*FemaleGBod:432:320:Head2:S:NONE:NONE:FemaleGBod:NONE:NONE:Vera::::^Good^", ""));

        Assert.Equal(BootState.InWorld, flow.State);
        Assert.Equal(("Hero", "MaleGBod", "Head1", 272, 192), (flow.Character!.Name, flow.Character.Body, flow.Character.Head, flow.Character.X, flow.Character.Y));
        Assert.Equal(("x5y5", "Town", "Vera"), (flow.Map!.MapId, flow.Map.Name, Assert.Single(flow.Map.Players).Name));
        // Both inventory pushes are recorded, the rejected one included, while Inventory keeps the
        // first valid one.
        Assert.Equal(2, flow.BootInventoryUpdates.Count);
        var potion = Assert.Single(InventoryPayload.Parse(flow.Inventory));
        Assert.Equal((2, "Potion", 3, 20), (potion.Slot, potion.Item, potion.Count, potion.Effect.HpAmount));
    }
}
