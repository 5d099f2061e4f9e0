/*
 * Turns incoming server subject and content pairs into one shared client model of carried gold,
 * personal and guild vault grids, bag rows and bank balances, and returns any follow-up messages
 * to send. Handle first updates the session fields for the subject. It then passes the same reply
 * to the personal and the guild VaultViewModel, so each can settle its own pending item or gold
 * request. Each view model keeps a reference back to this session, so it can refuse new work while
 * the other account still waits on a reply. Closing a view calls Dismiss to drop that account's
 * snapshot. The guild gold balance is shown only while its guild matches the open guild vault.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>
/// Unified client world state for one personal bank and optionally one guild vault.
/// Protocol adapters feed subject/content pairs into this one model; rendering
/// reads a guild only while the paired bank also proves membership in it.
/// </summary>
public sealed class VaultSessionState : IServerWindowFeature
{
	internal VaultSessionState (Inventory inventory, InventoryFeedback feedback)
	{
		Inventory = inventory;
		Feedback = feedback;
		// Personal and Guild are built once and last as long as the session; later vault changes
		// only swap their snapshots.
		Personal = new VaultViewModel (this, new PersonalVaultAccount (this));
		Guild = new VaultViewModel (this, new GuildVaultAccount (this));
	}

	/// <summary>Shared client bag slot grid; the vault never stores its own copy.</summary>
	public Inventory Inventory { get; }
	internal InventoryFeedback Feedback { get; }
	public int Gold { get; set; }
	public int BankedGold { get; set; }
	public GuildBankBalance? GuildBank { get; set; }
	public string? DismissedGuild { get; set; }
	public VaultViewModel Personal { get; }
	public VaultViewModel Guild { get; }
	public List<BagContainer> Bags { get; } = new();
	public string MapId { get; set; } = "";
	GuildVaultView ? _guildVault;
	/// <summary>
	/// The setter keeps the Guild view model's snapshot in step with the vault, and assigning null
	/// clears it.
	/// </summary>
	public GuildVaultView? GuildVault
	{
		get => _guildVault;
		set
		{
			_guildVault = value;
			Guild.SetSnapshot (value?.Grid);
		}
	}
	
	public BagContainer? BagRow (string container) =>
		BagSlotsPayload.For (Bags, container);
	
	/// <summary>
	/// These flags cover both accounts, so one view model can see a reply still pending on the
	/// other.
	/// </summary>
	public bool GoldPending => Personal.GoldReplyPending || Guild.GoldReplyPending;
	public bool ItemPending => Personal.ItemReplyPending || Guild.ItemReplyPending;
	/// <summary>
	/// Yields null unless a vault and a balance are both present and name the same guild; a vault
	/// for "A" and a balance for "B" gives null, so a balance for another guild is never shown.
	/// </summary>
	public int? GuildGold => GuildVault is { } vault && GuildBank is { } bank && vault.Guild == bank.Guild ?
		bank.Gold : null;

	public IReadOnlyList<OutgoingMessage> Handle (string subject, string content)
	{
		IReadOnlyList<OutgoingMessage> effects = Array.Empty<OutgoingMessage> ();
		switch (subject)
		{
			case "zVault" :
				Personal.SetSnapshot (VaultPayload.Parse (content));
				break;
			case "zGuildVault" :
				if (GuildVaultPayload.Parse (content) is { } vault)
					GuildVault = vault;
				break;
			// Carried gold is always taken from a transfer. Container "vault" updates the personal
			// banked gold. An empty guild closes the guild view. A matching guild replaces the
			// guild balance, and a transfer for any other guild changes only carried gold.
			case "zBankTransfer" :
				if (BankTransferPayload.Parse (content) is { } transfer)
				{
					Gold = transfer.CarriedGold;
					if (transfer.Container == "vault")
						BankedGold = transfer.BankedGold;
					else if (transfer.Guild == "")
						Guild.Close ();
					else if (transfer.Guild == GuildVault?.Guild)
						GuildBank = new GuildBankBalance (transfer.Guild, transfer.BankedGold);
				}
				break;
			case "zGuildBank" :
				if (GuildBankPayload.Parse (content) is { } bank)
					GuildBank = bank;
				break;
			case "zBags" :
				// The bag rows are replaced as a whole, so a container missing from the new
				// payload disappears.
				Bags.Clear ();
				Bags.AddRange (BagSlotsPayload.Parse (content));
				if (BagRow ("inventory") is { } inventoryBags)
				{
					Feedback.ApplyBags (inventoryBags);
					Inventory.SetCapacity (inventoryBags.Capacity);
				}
				// A guild_vault row with a non-empty guild counts as proof of membership. An open
				// vault for a different guild is dropped along with its balance. The guild vault
				// view is then requested only when none is open and this guild was not dismissed;
				// for example, with DismissedGuild "A", a row for "A" requests nothing and a row
				// for "B" sends a request.
				if (BagRow ("guild_vault") is { Guild.Length: > 0 } guildBags)
				{
					if (GuildVault is not null && !string.Equals (GuildVault.Guild, guildBags.Guild, StringComparison.Ordinal))
					{
						GuildVault = null;
						GuildBank = null;
					}
					effects = GuildVault is null &&
						!string.Equals (DismissedGuild, guildBags.Guild, StringComparison.Ordinal) ?
						new [] { WorldFlow.BuildGuildVaultView () } :
						Array.Empty<OutgoingMessage> ();
				}
				else
				{
					// Without a membership row, any open guild vault and its balance are cleared.
					GuildVault = null;
					GuildBank = null;
				}
				break;
			case "BalanceReturned" :
				// Content that does not parse leaves BankedGold unchanged; clearing DismissedGuild
				// lets a later zBags reopen the guild vault.
				if (int.TryParse (content, out int balance))
					BankedGold = balance;
				DismissedGuild = null;
				effects = new [] { WorldFlow.BuildVaultView (), WorldFlow.BuildBagView () };
				break;
		}

		// This runs after the switch for every subject, so the view models already see this
		// reply's new state; for example, a zGuildVault grid is in place before Guild.ApplyReply
		// checks it.
		var personalEffect = Personal.ApplyReply (subject, content);
		var guildEffect = Guild.ApplyReply (subject, content);
		if (personalEffect is null && guildEffect is null)
			return effects;

		// Session effects come first, then the personal reply, then the guild reply.
		var combined = new List<OutgoingMessage> (effects);
		if (personalEffect is not null)
			combined.Add (personalEffect);
		if (guildEffect is not null)
			combined.Add (guildEffect);
		return combined;
	}

	public void Dismiss (bool guild)
	{
		if (guild)
		{
			// The dismissed guild is remembered so the next zBags does not reopen it; if no vault
			// was open, the earlier name is kept.
			DismissedGuild = GuildVault?.Guild ?? DismissedGuild;
			GuildVault = null;
			GuildBank = null;
		}
		else
			Personal.SetSnapshot (null);
		// Once neither vault is open, only the inventory bag row is kept.
		if (Personal.Snapshot is null && GuildVault is null)
			Bags.RemoveAll (row => row.Kind != "inventory");
	}
}

/// <summary>Presentation state for one bank account in a connection-owned vault window.</summary>
public sealed class VaultViewModel : ServerWindowState<VaultGrid>
{
	readonly VaultSessionState _state;
	readonly VaultAccount _account;
	/// <summary>
	/// Gold transfers are tracked apart from the base Reply, which tracks item moves.
	/// </summary>
	readonly PendingReply _goldReply = new ();
	/// <summary>
	/// The container the pending item result must name before it completes the item reply.
	/// </summary>
	string? _pendingContainer;
	int _goldRequested;
	/// <summary>
	/// Account identity at the start of a gold transfer, used to notice a switch to another bank.
	/// </summary>
	string? _goldAccount;
	bool _depositGold;
	public string Notice { get; private set; } = "";
	internal VaultViewModel (VaultSessionState state, VaultAccount account)
	{
		_state = state;
		_account = account;
	}

	internal void SetSnapshot (VaultGrid? grid)
	{
		if (grid is not null)
			Push (grid);
		else
			ClearSnapshot ();
	}

	/// <summary>
	/// The base close runs first, then the gold progress is dropped, and then the session drops
	/// this account's snapshot.
	/// </summary>
	public override void Close ()
	{
		base.Close ();
		DismissGoldProgress ();
		_state.Dismiss (IsGuild);
	}
	public bool IsGuild => _account.IsGuild;
	public bool MayWithdraw => _account.MayWithdrawItem;
	public bool MayManageVaultBags => _account.MayManageBags;
	public string? PermissionReason => _account.PermissionReason;
	public string Container => _account.Container;
	public VaultGrid? VaultGrid => _account.Grid;
	public IReadOnlyList<InventorySlot?> BagCells => _state.Inventory.Slots;
	public BagContainer? VaultBags => _state.BagRow (Container);
	public BagContainer? InventoryBags => _state.BagRow ("inventory");
	/// <summary>
	/// With no grid loaded, capacity shows as 20 and used as 0.
	/// </summary>
	public int VaultCapacity => VaultGrid?.Slots ?? 20;
	public int VaultUsed => VaultGrid?.Items.Count ?? 0;
	public int BagUsed
	{
		get
		{
			int count = 0;
			foreach (var item in BagCells)
				if (item is not null)
					count++;
			return count;
		}
	}
	public string VaultCounter => $"Slots {VaultUsed} / {VaultCapacity}";
	public string BagCounter => $"Slots {BagUsed} / {BagCells.Count}";
	public float VaultFill => VaultCapacity > 0 ? (float) VaultUsed / VaultCapacity : 0;
	public float BagFill => BagCells.Count > 0 ? (float) BagUsed / BagCells.Count : 0;
	public int? BankedGold => _account.Balance;
	public int CarryingGold => _state.Gold;
	public string BankedText => BankedGold is { } banked ? FormatGold (banked) : "Loading…";
	public string CarryingText => FormatGold (CarryingGold);

	/// <summary>
	/// Invariant grouping, so 12345 renders as "12,345g".
	/// </summary>
	static string FormatGold (int gold) =>
		gold.ToString ("N0", CultureInfo.InvariantCulture) + "g";

	public OutgoingMessage? Deposit (int slot, int? quantity = null, int? destinationSlot = null)
	{
		if (RejectItemWhileReplyPending ())
			return null;
		// Slots are 1-based indexes into the bag cells; out-of-range, empty or equipped slots are
		// rejected, as is an account without deposit rights.
		if (slot < 1 || slot > BagCells.Count || BagCells[slot - 1] is not { Equipped: false } item ||
			!_account.MayDepositItem)
			// Equipped belongings stay put until unequipped.
			return null;
		// A missing quantity moves the whole stack; otherwise it is clamped to the stack, so with
		// 5 items a request for 9 sends 5 and a request for 0 sends 1.
		int count = Math.Clamp (quantity ?? item.Count, 1, item.Count);
		return Track (_account.Deposit (slot, count, destinationSlot));
	}

	public OutgoingMessage? RearrangeBag (int sourceSlot, int destinationSlot)
	{
		if (RejectItemWhileReplyPending ())
			return null;
		if (sourceSlot < 1 || sourceSlot > BagCells.Count ||
			destinationSlot < 1 || destinationSlot > BagCells.Count ||
			sourceSlot == destinationSlot ||
			BagCells[sourceSlot - 1] is not { Equipped: false })
		{
			return null;
		}
		// A swap stays inside the bag, so the reply is expected for the inventory container, not
		// the vault.
		return Track (new OutgoingMessage ("items/swapSlots", "system.script", $"{sourceSlot}:{destinationSlot}"), "inventory");
	}

	public OutgoingMessage? Withdraw (int slot, int? quantity = null, int? destinationSlot = null)
	{
		if (RejectItemWhileReplyPending ())
			return null;
		// Rejected without withdraw rights or when the vault has no item at that slot.
		if (!MayWithdraw || VaultGrid?.At (slot) is not { } item)
			return null;
		int count = Math.Clamp (quantity ?? item.Count, 1, item.Count);
		return Track (_account.Withdraw (slot, count, destinationSlot));
	}

	internal bool ItemReplyPending => Reply.Pending;
	public override bool Pending => Reply.Pending || _goldReply.Pending;

	/// <summary>
	/// Clears the old notice, starts the item reply keyed by the message subject, and records which
	/// container the result must name.
	/// </summary>
	OutgoingMessage Track (OutgoingMessage message, string? container = null)
	{
		Notice = "";
		Reply.TryBegin (message.Subject);
		_pendingContainer = container ?? Container;
		return message;
	}

	public OutgoingMessage? FitBag (string container, int slot)
	{
		if (RejectItemWhileReplyPending () || !CheckBagAccess (container))
			return null;
		if (slot < 1 || slot > BagCells.Count || BagCells[slot - 1] is not { } item)
		{
			Notice = "* That item is no longer in your bag.";
			return null;
		}
		if (item.Equipped)
		{
			Notice = "* Unequip " + item.Item + " before fitting it as a bag.";
			return null;
		}
		// An empty category passes; otherwise it must be "container", ignoring case.
		if (item.Category.Length > 0 && !string.Equals (item.Category, "container", StringComparison.OrdinalIgnoreCase))
		{
			Notice = "* " + item.Item + " is not a bag.";
			return null;
		}
		// The bag change is registered with the feedback before the fit request is handed back to
		// send.
		_state.Feedback.BeginBagChange (container, "bank/bagFit", InventoryBags);
		return Track (WorldFlow.BuildBagFit (container, slot), container);
	}

	public OutgoingMessage? UnfitBag (string container, int slot)
	{
		if (RejectItemWhileReplyPending () || !CheckBagAccess (container))
			return null;
		if (_state.BagRow (container)?.At (slot) is null)
		{
			Notice = "* There is no bag in that slot.";
			return null;
		}
		_state.Feedback.BeginBagChange (container, "bank/bagUnfit", InventoryBags);
		return Track (WorldFlow.BuildBagUnfit (container, slot), container);
	}

	bool CheckBagAccess (string container)
	{
		// Only this view's own container or the inventory bag may be changed; the row must have
		// loaded, and changing the vault container also needs bag rights.
		if (container != Container && container != "inventory")
		{
			Notice = "* Unknown bag container.";
			return false;
		}
		if (_state.BagRow (container) is null)
		{
			Notice = "* Bag slots are still loading.";
			return false;
		}
		if (container == Container && !MayManageVaultBags)
		{
			Notice = PermissionReason!;
			return false;
		}
		return true;
	}
	public bool GoldPending { get; private set; }
	public bool BalanceRefreshing { get; private set; }
	public int GoldMoved { get; private set; }
	public string GoldProgress => _goldRequested != 0 ? FormatGold (GoldMoved) + " moved / " + FormatGold (_goldRequested) : "";
	/// <summary>
	/// Deposit needs rights, carried gold, no pending gold or item reply on either account, and no
	/// balance refresh in progress.
	/// </summary>
	public bool CanDepositGold => _account.MayDepositGold && CarryingGold > 0 && !AnyGoldPending && !AnyItemPending && !BalanceRefreshing;
	internal bool GoldReplyPending => _goldReply.Pending;
	bool AnyGoldPending => _goldReply.Pending || _state.GoldPending;
	bool AnyItemPending => ItemReplyPending || _state.ItemPending;

	bool RejectItemWhileReplyPending ()
	{
		if (!AnyGoldPending && !AnyItemPending)
			return false;
		// A pending gold transfer takes precedence in the notice over a pending item move.
		Notice = AnyGoldPending
			? "Wait for the gold transfer to finish."
			: "Wait for the item move to finish.";
		return true;
	}

	public bool CanWithdrawGold => _account.MayWithdrawGold && BankedGold is > 0 && !AnyGoldPending && !AnyItemPending && !BalanceRefreshing;
	public OutgoingMessage? DepositGold (int? amount = null) => CanDepositGold ? BeginGold (true, amount ?? CarryingGold) : null;
	public OutgoingMessage? WithdrawGold (int? amount = null) =>
		CanWithdrawGold ? BeginGold (false, amount ?? BankedGold!.Value) : null;

	OutgoingMessage? BeginGold (bool deposit, int amount)
	{
		// Negative amounts become 0 and return null; _goldRequested is still reset, so
		// GoldProgress becomes empty.
		_goldRequested = Math.Max (amount, 0);
		if (_goldRequested == 0)
			return null;
		GoldPending = true;
		GoldMoved = 0;
		Notice = "";
		_depositGold = deposit;
		_goldAccount = _account.Identity;
		// The balance counts as refreshing until a transfer result or a balance reply arrives,
		// which blocks further gold actions.
		BalanceRefreshing = true;
		var message = _account.GoldTransfer (deposit, _goldRequested);
		_goldReply.TryBegin (message.Subject);
		return message;
	}

	void DismissGoldProgress () => GoldPending = false;

	internal string LegacyGoldEcho (BankTransferResult transfer)
	{
		if (!transfer.Ok)
			return transfer.Message;
		return _account.GoldConfirmation (transfer.Action is "bank/deposit" or "bank/guildDeposit");
	}

	internal OutgoingMessage? ApplyReply (string subject, string content)
	{
		// Switching banks must not leave live gold progress aimed at another account.
		if (GoldPending && (_account.Identity != _goldAccount ||
			(!_depositGold && !_account.MayWithdrawGold)))
		{
			DismissGoldProgress ();
		}
		// A structured transfer result is matched by action and container; success reports the
		// full requested amount as moved, and refusal uses a default notice when its message is
		// blank.
		if (subject == "zBankTransfer" && BankTransferPayload.Parse (content) is { } transfer &&
			_goldReply.Matches (transfer.Action) && transfer.Container == Container)
		{
			Notice = transfer.Ok ? "" : string.IsNullOrWhiteSpace (transfer.Message) ? "* The gold transfer was refused. Please try again!" : transfer.Message;
			GoldMoved = transfer.Ok ? _goldRequested : 0;
			GoldPending = false;
			_goldReply.Complete ();
			BalanceRefreshing = false;
			return null;
		}
		if (_account.HasBalance (subject, content))
			BalanceRefreshing = false;
		// An item result completes the item reply only when both its action and its container
		// match the tracked request.
		if (subject == "zInventoryActionResult" && InventoryActionResultPayload.Parse (content) is { } outcome &&
			outcome.Action == Reply.Key && outcome.Container == _pendingContainer)
		{
			Notice = outcome.Ok ? "" : outcome.Message;
			Reply.Complete ();
		}
		// A fresh grid for this account, or a bag refresh after a swap, also ends a pending item
		// reply.
		if (Reply.Pending && (subject == _account.GridSubject ||
			(Reply.Key == "items/swapSlots" && subject == "zInventory")))
		{
			Reply.Complete ();
		}
		// The protocol has plain say feedback for some item transaction failures.
		if (!_goldReply.Pending && Reply.Pending && subject == "sqa" && content.StartsWith ('*'))
		{
			Notice = content;
			Reply.Complete ();
		}
		// Without a structured result, a pending gold transfer is settled from say text: a refusal
		// ends it, while the exact confirmation ends it and returns a balance refresh request,
		// leaving BalanceRefreshing set until the balance arrives.
		if (!_goldReply.Pending)
			return null;
		if (subject != "sqa")
			return null;
		if (_account.IsGoldRefusal (content, _depositGold))
		{
			Notice = content;
			_goldReply.Complete ();
			GoldPending = false;
			BalanceRefreshing = false;
			return null;
		}
		if (content != _account.GoldConfirmation (_depositGold))
			return null;
		_goldReply.Complete ();
		GoldMoved = _goldRequested;
		GoldPending = false;
		return _account.RefreshBalance ();
	}
}
