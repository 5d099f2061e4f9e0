// Stand-in for the game's server: the accounts and characters it keeps in memory.
using System.Security.Cryptography;

namespace ObleFen.GameServer;

sealed class Account(string email, string password, params Character[] characters)
{
    public string Email { get; } = email;
    public string Password { get; } = password;
    public List<Character> Characters { get; } = [.. characters];
    /// <summary>Every token a login issued and no logout revoked; each is also the MUS password.</summary>
    public HashSet<string> Tokens { get; } = [];

    public string Issue()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Tokens.Add(token);
        return token;
    }
}

sealed partial class Character(string name, string body, string head)
{
    public string Name { get; } = name;
    public string Body { get; } = body;
    public string Head { get; } = head;
    public string Map { get; set; } = StandInMap.Town.Id;
    public int X { get; set; } = StandInMap.Town.SpawnX;
    public int Y { get; set; } = StandInMap.Town.SpawnY;
    public char Dir { get; set; } = 'S';
    public int Gold { get; set; } = 100;
    public Inventory Items { get; } = Seeded();

    private static Inventory Seeded()
    {
        var items = new Inventory();
        items.Give("Healing Potion", 3);
        items.Give("Iron Ore", 4);
        return items;
    }
}
