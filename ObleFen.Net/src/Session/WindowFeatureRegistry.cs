/*
 * Supplies features with the inventory, feedback and item information they share across replies,
 * and wraps a factory that builds a window feature from that shared context.
 */
using System;
using System.Collections.Generic;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>Long-lived state a registered feature may update during one reply.</summary>
public sealed class WindowFeatureContext
{
	readonly Dictionary<string, ItemInfo> _itemInfo;
	readonly Inventory _inventory;
	readonly InventoryFeedback _feedback;

	public WindowFeatureContext () : this (
		new Inventory (), new InventoryFeedback (), new Dictionary<string, ItemInfo> (StringComparer.Ordinal)) { }

	internal WindowFeatureContext (Inventory inventory, InventoryFeedback feedback,
		Dictionary<string, ItemInfo> itemInfo)
	{
		_inventory = inventory;
		_feedback = feedback;
		_itemInfo = itemInfo;
	}

	/// <summary>
	/// Each call makes a new session, but every session shares this context's inventory and
	/// feedback.
	/// </summary>
	public VaultSessionState CreateVaults () => new (_inventory, _feedback);

	/// <summary>
	/// Storing info for an item name that is already cached replaces the earlier entry.
	/// </summary>
	public void CacheItemInfo (string item, ItemInfo info) => _itemInfo[item] = info;
}

public class WindowFeatureRegistration<TFeature> : IWindowFeatureRegistration
	where TFeature : class, IServerWindowFeature
{
	readonly Func<WindowFeatureContext, TFeature> _createFeature;

	public WindowFeatureRegistration (Func<WindowFeatureContext, TFeature> createFeature)
	{
		_createFeature = createFeature;
	}

	public IServerWindowFeature CreateFeature (WindowFeatureContext context) => _createFeature (context);
}
