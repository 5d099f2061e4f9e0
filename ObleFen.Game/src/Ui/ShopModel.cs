/*
 * Keeps a shop window's interaction state: the current snapshot, buy or sell mode, that mode's
 * listings, the selected index and the quantity. In sell mode the listings are the snapshot's Buys
 * rows with at least one held; in buy mode they are its Sells list. Refresh keeps the mode and the
 * selected item across snapshots from the same vendor. Switch and Select reset the quantity to 1
 * whenever they change anything.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Game.Ui;

public sealed class ShopModel
{
    public ShopSnapshot? Shop { get; private set; }
    public bool Selling { get; private set; }
    public IReadOnlyList<ShopItem> Listings { get; private set; } = [];
    public int Index { get; private set; }
    public int Quantity { get; private set; } = 1;
    public ShopItem? Selected => Listings.Count > 0 ? Listings[Index] : null;
    /// <summary>
    /// When selling, the cap is also the held count: Maximum 20 with 3 held gives 3. No selection
    /// gives 0, which disables confirming.
    /// </summary>
    public int Maximum => Selected is { } item ? Selling ? Math.Min(item.Maximum, item.Held) : item.Maximum : 0;
    public bool CanConfirm => Maximum > 0;
    public string DisabledReason => Selected switch
    {
        null when !Selling => "Nothing for sale",
        null => "You have none",
        { } item when Maximum == 0 => item.Reason,
        _ => ""
    };
    public long Total => (long)(Selected?.Price ?? 0) * Quantity;
    public long After => (Shop?.Gold ?? 0) + (Selling ? Total : -Total);
    public string ConfirmLabel => CanConfirm ? $"{(Selling ? "SELL" : "BUY")} {Quantity}" : DisabledReason;

    public void Reset()
    {
        Shop = null;
        Selling = false;
        Index = 0;
        Quantity = 1;
        Listings = [];
    }

    public void Refresh(ShopSnapshot shop)
    {
        if (ReferenceEquals(Shop, shop)) return;
        var selectedItem = Selected?.Item;
        // A different vendor drops the mode and the selection. For the same vendor, the old item
        // is looked up in the new listings, and the index falls back to 0 if it is gone.
        if (Shop?.Vendor != shop.Vendor)
        {
            Selling = false;
            Index = 0;
            Quantity = 1;
            selectedItem = null;
        }

        Shop = shop;
        Listings = CurrentListings();
        Index = 0;
        for (var index = 0; index < Listings.Count; index++)
            if (Listings[index].Item == selectedItem)
            {
                Index = index;
                break;
            }

        ClampQuantity();
    }

    public void Switch(bool selling)
    {
        if (Selling == selling) return;
        Selling = selling;
        Listings = CurrentListings();
        Index = 0;
        Quantity = 1;
    }

    public void Select(int index)
    {
        if (Listings.Count == 0) return;
        var selected = Math.Clamp(index, 0, Listings.Count - 1);
        if (Index == selected) return;
        Index = selected;
        Quantity = 1;
    }

    public void MoveSelection(int delta)
    {
        // Adding Count before the modulo wraps backwards, e.g. index 0 with delta -1 in 5 listings
        // selects 4.
        if (Listings.Count > 0) Select((Index + delta + Listings.Count) % Listings.Count);
    }

    /// <summary>
    /// Math.Max(1, ...) keeps the clamp range valid when Maximum is 0, since Math.Clamp throws when
    /// max is below min.
    /// </summary>
    public void ChangeQuantity(int delta) => Quantity = Math.Clamp(Quantity + delta, 1, Math.Max(1, Maximum));
    private IReadOnlyList<ShopItem> CurrentListings() => Shop is null
        ? []
        : Selling ? Shop.Buys.Where(row => row.Held > 0).ToArray() : Shop.Sells;
    private void ClampQuantity() => Quantity = Math.Clamp(Quantity, 1, Math.Max(1, Maximum));
}
