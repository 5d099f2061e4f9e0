using Microsoft.Xna.Framework.Input;
using ObleFen.Game.Ui;
using Xunit;

namespace ObleFen.Tests.Game;

public sealed class KeybindTests
{
    [Fact]
    public void ConflictingKeyNeedsSwapAndResetBringsTheDefaultBack()
    {
        var map = new InputMap();
        var i = new KeyBinding(Keys.I);
        // Conflicts lists every slot that already holds the key, here the inventory's first slot.
        Assert.Equal([new BindingSlot("world.open.inventory", 0)], map.Conflicts("world.open.map", 0, i));
        Assert.False(map.TryBind("world.open.map", 0, i));
        Assert.Equal(new KeyBinding(Keys.M), map.Binding("world.open.map"));

        // With swap the displaced action takes the map's previous key, M.
        Assert.True(map.TryBind("world.open.map", 0, i, swap: true));
        Assert.Equal(i, map.Binding("world.open.map"));
        Assert.Equal(new KeyBinding(Keys.M), map.Binding("world.open.inventory"));

        // M now sits on the inventory, so the reset is a conflict too until swapped back.
        Assert.False(map.Reset("world.open.map"));
        Assert.True(map.Reset("world.open.map", swap: true));
        Assert.Equal(new KeyBinding(Keys.M), map.Binding("world.open.map"));
        Assert.Equal(i, map.Binding("world.open.inventory"));
    }
}
