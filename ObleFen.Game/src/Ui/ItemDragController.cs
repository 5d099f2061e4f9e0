using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>
/// Mouse-driven item transfers: drag an inventory slot onto the vault, or from a page onto an
/// inventory slot, to move the item. Fires the same Enter-command the click path uses.
/// </summary>
public sealed class ItemDragController
{
    /// <summary>Item-type category that marks a bag in the inventory.</summary>
    private const string BagCategory = "container";

    /// <summary>An inventory item or a fitted bag picked up by the pointer.</summary>
    private readonly record struct Carried(CarryKind Kind, int Slot, string Bare, ItemCatalogData? Catalog);

    /// <summary>
    /// For BagItem, Slot is the 1-based inventory slot. For FittedBag, Slot is the bag-row column.
    /// </summary>
    private enum CarryKind { BagItem, FittedBag }

    private readonly UiContext _ui;
    private readonly WorldFlow _flow;
    private readonly Action<OutgoingMessage> _send;
    private readonly WindowManager _windows;
    private readonly InventoryPanel _inventory;
    private readonly HirelingWindow _hireling;
    private readonly MailboxPanel _mailbox;
    private readonly ItemInfoRequests _itemInfoRequests;
    /// <summary>
    /// Null while nothing is carried. It is cleared on every release, whether or not the drop hit a
    /// target.
    /// </summary>
    private Carried? _carried;
    private Point _cursor;

    public ItemDragController(UiContext ui, WorldFlow flow, Action<OutgoingMessage> send,
        WindowManager windows, InventoryPanel inventory, HirelingWindow hireling, MailboxPanel mailbox,
        ItemInfoRequests itemInfoRequests)
    {
        ArgumentNullException.ThrowIfNull(itemInfoRequests);
        _ui = ui;
        _flow = flow;
        _send = send;
        _windows = windows;
        _inventory = inventory;
        _hireling = hireling;
        _mailbox = mailbox;
        _itemInfoRequests = itemInfoRequests;
    }

    public void Update(PointerTracker pointer)
    {
        // Stored before the pointer is made window-relative, so the dragged icon follows the
        // screen position.
        _cursor = new Point(pointer.X, pointer.Y);
        // A click is read relative to the topmost window under the cursor.
        if (pointer.Clicked && _windows.FrontAt(pointer.X, pointer.Y) is { } p)
            pointer = _windows.PointerFor(p, pointer);

        // Grabs and unequips are suppressed over the mailbox while an inbox is loaded.
        bool overMail = _flow.Inbox is not null && _mailbox?.Bounds.Contains(_cursor) == true;
        if (_carried is null && pointer.Clicked && !overMail) TryGrab(pointer);
        if (_carried is { } carried && pointer.Released)
        {
            Drop(carried, pointer);
            _carried = null;
        }
        // Unequip runs only when nothing is carried. It also needs the hireling window focused,
        // while a grab needs the inventory focused, so one click cannot do both.
        if (_carried is null && pointer.Clicked && !overMail
            && _hireling.Open && ReferenceEquals(_windows.Focused, _hireling)
            && _hireling.EquipColumnAt(pointer.X, pointer.Y) is var col and >= 0
            && EquippedItem(_hireling.Slot, col).Length > 0)
            _send(WorldFlow.BuildHirelingUnequip(_hireling.Slot, col));
    }

    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_ui, batch));

    public void Draw(IUiCanvas canvas)
    {
        if (_carried is not { } carried) return;
        var rectangle = new Rectangle(_cursor.X - 16, _cursor.Y - 16, 32, 32);
        string key = ItemSprites.Key(carried.Catalog);
        if (!canvas.DrawItemIcon(key, ItemSprites.FrameTier(carried.Catalog), rectangle, Color.White * 0.9f)
            && carried.Bare.Length > 0)
            canvas.Text(carried.Bare[..1], rectangle.X + 11, rectangle.Y + 9, Color.White);
    }

    private void TryGrab(PointerTracker pointer)
    {
        if (!_inventory.Open || !ReferenceEquals(_windows.Focused, _inventory)) return;
        int bagCol = _inventory.BagSlotAt(pointer.X, pointer.Y);
        // Column 0 and misses fall through to the grid grab.
        if (bagCol > 0)
        {
            if (_flow.BagRow("inventory")?.At(bagCol) is { Item.Length: > 0 } fitted)
                _carried = new Carried(CarryKind.FittedBag, bagCol, fitted.Item, fitted.Catalog);
            // Returns even for an empty column, so clicking an empty bag column picks up nothing.
            return;
        }
        _carried = GrabFromBag();
    }

    private Carried? GrabFromBag()
    {
        int index = _inventory.HoverSlot;
        var slots = _flow.InventoryNames;
        // HoverSlot may be negative or beyond the name list when no valid slot is hovered.
        if (index < 0 || index >= slots.Count) return null;
        string bare = slots[index];
        if (bare.Length == 0 || bare.StartsWith("W-", StringComparison.Ordinal)) return null;
        // A message is sent only when Request returns one.
        if (_itemInfoRequests.Request(bare) is var request && request is not null)
            _send(request);
        // Stored 1-based; drops onto mail and market subtract 1 again.
        return new Carried(CarryKind.BagItem, index + 1, bare, _flow.InventorySlots[index]?.Catalog);
    }

    private void Drop(Carried carried, PointerTracker pointer)
    {
        // Drop targets resolve by the topmost window geometry, not by whichever panel last received
        // pointer focus: any open window, mail included, may sit at the release point.
        int cursorX = pointer.X;
        int cursorY = pointer.Y;
        var dropWindow = _windows.FrontAt(cursorX, cursorY);
        // The mailbox is tested by its bounds before window order, so it takes the drop even when
        // another window is in front.
        if (_flow.Inbox is not null && _mailbox?.Bounds.Contains(cursorX, cursorY) == true)
        {
            // Only bag items attach. A fitted bag released over mail is dropped without effect.
            if (carried.Kind == CarryKind.BagItem && _mailbox.AttachmentBounds.Contains(cursorX, cursorY))
                _mailbox.AttachFromInventory(_flow, carried.Slot - 1);
            return;
        }
        if (carried.Kind == CarryKind.BagItem && dropWindow is MarketWindow market)
        {
            market.PrepareListing(_flow, carried.Slot - 1);
            return;
        }
        if (carried.Kind == CarryKind.BagItem && ReferenceEquals(dropWindow, _hireling)
            && _hireling.OverPaperDoll(cursorX, cursorY))
        {
            TryEquip(carried.Slot);
            return;
        }
        if (dropWindow is VaultPanel vault)
        {
            var message = carried.Kind == CarryKind.BagItem
                ? vault.DropInventoryItem(carried.Slot, new Point(cursorX, cursorY))
                : vault.DropFittedBag("inventory", carried.Slot, new Point(cursorX, cursorY));
            if (message is not null) _send(message);
            return;
        }
        // A release over any other window or over empty space cancels the drag.
        if (!ReferenceEquals(dropWindow, _inventory)) return;
        if (carried.Kind == CarryKind.BagItem && _inventory.OverBagRow(cursorX, cursorY))
        {
            TryFitBag(carried.Slot, carried.Bare);
            return;
        }
        if (!_inventory.OverGrid(cursorX, cursorY)) return;
        if (carried.Kind == CarryKind.BagItem)
        {
            int index = _inventory.SlotAt(cursorX, cursorY);
            // Dropping onto the item's own slot sends nothing. The payload is 1-based "from:to",
            // e.g. slot 3 to index 6 gives "3:7".
            if (index >= 0 && index + 1 != carried.Slot)
                _send(new OutgoingMessage("items/swapSlots", "system.script",
                    $"{carried.Slot}:{index + 1}"));
        }
        else
        {
            // Start the op only once the drop is known to land on the grid.
            _flow.BeginInventoryBagChange("inventory", "bank/bagUnfit");
            _send(WorldFlow.BuildBagUnfit("inventory", carried.Slot));
        }
    }

    /// <summary>
    /// Fit the carried item into the bag row. An item whose category is known and is not a bag
    /// is refused locally with a chat line.
    /// </summary>
    private void TryFitBag(int invSlot, string bare)
    {
        var categories = _flow.InventoryCategories;
        // The category list may be shorter than the slots. A missing category counts as unknown,
        // and the fit request still goes out.
        var category = invSlot - 1 < categories.Count ? categories[invSlot - 1] : "";
        // Only a known category other than "container" is refused; the comparison ignores case.
        if (category.Length > 0 && !string.Equals(category, BagCategory, StringComparison.OrdinalIgnoreCase))
        {
            _flow.Chat.Append(ChatTab.System, new ChatLine(0xFF,
                "* " + Bag.BareName(bare) + " is not a bag."));
            return;
        }
        // The bag change is begun before the request is sent, matching the unfit path.
        _flow.BeginInventoryBagChange("inventory", "bank/bagFit");
        _send(WorldFlow.BuildBagFit("inventory", invSlot));
    }

    /// <summary>
    /// Equip the carried inventory item on the hireling shown in the paper doll.
    /// </summary>
    private void TryEquip(int bagSlot)
    {
        // The hireling is resolved from the party, so a slot not in the party sends nothing.
        if (ResolveHireling(_hireling.Slot) is { } hireling)
            _send(WorldFlow.BuildHirelingEquip(hireling.Slot, bagSlot));
    }

    private Hireling? ResolveHireling(int slot)
    {
        foreach (var hireling in _flow.Party)
            if (hireling.Slot == slot) return hireling;
        return null;
    }

    /// <summary>
    /// Empty when the hireling or its equipment is missing, which the unequip check treats as an
    /// empty column.
    /// </summary>
    private string EquippedItem(int slot, int col) => ResolveHireling(slot)?.Equip?.At(col) ?? "";
}
