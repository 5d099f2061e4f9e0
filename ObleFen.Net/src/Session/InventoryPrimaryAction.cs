namespace ObleFen.Net.Session;

/// <summary>What the primary button does with the selected inventory item.</summary>
public enum InventoryPrimaryAction { None, Use, Equip, Read }
