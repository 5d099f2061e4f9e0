// Stand-in for the game's server: the accounts and characters it keeps in memory.
using System.Security.Cryptography;

namespace ObleFen.GameServer;

sealed class Account(string email, string password, params Character[] characters)
{
    public string Email { get; } = email;
    public string Password { get; } = password;
    public List<Character> Characters { get; } = [.. characters];
    /// <summary>Tokens a logout revoked.</summary>
    public HashSet<string> Revoked { get; } = [];

    /// <summary>A token is signed for its account, so like the game server's sessions it outlives a
    /// restart of the stand-in; each is also the MUS password.</summary>
    public string Issue()
    {
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        return nonce + Sign(nonce);
    }

    public bool Owns(string token) => token.Length == 48 && token[16..] == Sign(token[..16]) && !Revoked.Contains(token);

    private string Sign(string nonce) =>
        Convert.ToHexString(HMACSHA256.HashData("stand-in"u8, System.Text.Encoding.UTF8.GetBytes(Email + nonce)))[..32];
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
    /// <summary>The market's currency.</summary>
    public int Cash { get; set; } = 50;
    public Inventory Items { get; } = Seeded();

    private static Inventory Seeded()
    {
        var items = new Inventory();
        items.Give("Healing Potion", 3);
        items.Give("Iron Ore", 4);
        return items;
    }
}
