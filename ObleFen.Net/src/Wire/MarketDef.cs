namespace ObleFen.Net.Wire;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>
///     An <c>mg</c> server message: the exchange and the listings on it, parsed from a JSON document.
/// </summary>
public sealed class MarketDef {
  /// <summary>The listings on offer; empty when the exchange is empty.</summary>
  public IReadOnlyList<MarketListing> Listings => this._listings;

  /// <summary>
  ///     Parses a JSON object with a <c>listings</c> property. Null when the content is not this shape
  ///     or is not valid JSON.
  /// </summary>
  public static MarketDef? ParseStructured(string json) {
    // Only malformed JSON is caught here. Malformed JSON becomes null, like a document of the
    // wrong shape.
    try {
      using var document = JsonDocument.Parse(json);
      if (document.RootElement.ValueKind != JsonValueKind.Object ||
          !document.RootElement.TryGetProperty("listings", out var listings)) {
        return null;
      }

      var parsed = new MarketDef();
      // A `listings` value that is not an array gives an empty exchange, not null. Only a missing
      // property or a non-object root rejects the message.
      if (listings.ValueKind != JsonValueKind.Array) {
        return parsed;
      }

      foreach (var row in listings.EnumerateArray()) {
        // Rows that are not objects are dropped, so there can be fewer listings than array
        // entries.
        if (row.ValueKind != JsonValueKind.Object) {
          continue;
        }

        parsed._listings.Add(new MarketListing(
            Number(row, "id"),
            ShopSnapshot.Text(row, "seller"),
            ShopSnapshot.Text(row, "item"),
            Number(row, "units"),
            Number(row, "price")){
            Info = ItemInfoPayload.ReadProperty(row, "info"),
        });
      }

      return parsed;
    } catch (JsonException) {
      return null;
    }
  }

  /// <summary>
  /// A missing key, a non-number, a fraction or a value outside int range all read as 0. A price of
  /// 0 cannot be told apart from an absent one.
  /// </summary>
  private static int Number(JsonElement row, string key) =>
      row.TryGetProperty(key, out var value)
      && value.ValueKind == JsonValueKind.Number
      && value.TryGetInt32(out var number)
          ? number
          : 0;

  private readonly List<MarketListing> _listings = [];
}

/// <summary>
///     One listing on the exchange, with the numbers as they came off the wire: the units listed and the
///     price.
/// </summary>
public sealed record MarketListing(int Id, string Seller, string Item, int Units, int Price) {
  /// <summary>The item's details read from the listing's <c>info</c> property, if any.</summary>
  public ItemInfo? Info { get; init; }
}
