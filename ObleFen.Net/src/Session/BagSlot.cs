namespace ObleFen.Net.Session;

// Plain carried-bag row: name, count, and quality tier.
public sealed record BagSlot(int Index, string Name, int Count, string Tier);
