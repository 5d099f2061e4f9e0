/*
 * Loads JSON fixtures embedded in the assembly by name and turns them into item objects or quest
 * reward nodes for the demo scenes.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Scenes;

/// <summary>Shared boundary fixtures for the visual demo scenes.</summary>
internal static class DemoFixtures
{
    public static string Read(string name)
    {
        string resource = "ObleFen.Game.Scenes.Fixtures." + name + ".json";
        // A missing resource throws, and the message names the fixture.
        Stream stream = typeof(DemoFixtures).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Missing demo fixture: " + name);
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    public static ItemInfo Item(string name) => ItemInfoPayload.Parse(Read(name))
        ?? throw new InvalidOperationException("Invalid item fixture: " + name);

    public static JsonObject Reward(string name, int count)
    {
        JsonObject item = JsonNode.Parse(Read(name))!.AsObject();
        // Sets count on the parsed copy, then nests that copy as item_info in a reward whose
        // payload is the fixture's item value, a slash and the count.
        item["count"] = count;
        return new()
        {
            ["kind"] = "item", ["payload"] = $"{item["item"]}/{count}", ["choice_group"] = 0, ["item_info"] = item,
        };
    }

    /// <summary>
    /// These are built in the type initializer, so a missing or unparsable potion, blade or armor
    /// fixture fails the first use of any member.
    /// </summary>
    public static ItemInfo Potion { get; } = Item("potion");
    public static ItemInfo Blade { get; } = Item("blade");
    public static ItemInfo Armor { get; } = Item("armor");
}
