/*
 * Turns a shop JSON payload into immutable records. Parse reads the root with lenient helpers that
 * put empty strings and zero in place of absent or mistyped fields, and builds the sell and buy
 * lists through Listings. Malformed JSON, a root or list entry that is not an object, a numeric
 * field holding a non-number, or an empty vendor all yield null instead of an exception.
 * ShopResult reads a vendor and message reply with the same Text helper.
 */
using System.Text.Json;

namespace ObleFen.Net.Wire
{
    public sealed record ShopSnapshot(
        string Vendor, string Map, int H, int V,
        string Name, string Title, string Sprite,
        string Currency, int Gold,
        IReadOnlyList<ShopItem> Sells,
        IReadOnlyList<ShopItem> Buys)
    {
        public static ShopSnapshot? Parse(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                var vendor = Text(root, "vendor");
                // A missing, non-string or empty vendor all count as no shop, so the whole
                // snapshot is rejected.
                if (vendor.Length == 0) return null;
                return new ShopSnapshot(vendor, Text(root, "map"), Number(root, "h"), Number(root, "v"),
                    Text(root, "name"), Text(root, "title"), Text(root, "sprite"),
                    Text(root, "currency"), Number(root, "gold"),
                    Listings(root, "sells"), Listings(root, "buys"));
            }
            catch (JsonException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private static List<ShopItem> Listings(JsonElement root, string key)
        {
            var rows = new List<ShopItem>();
            // An absent key or a non-array value gives an empty list, not a failure.
            if (!root.TryGetProperty(key, out var array) || array.ValueKind != JsonValueKind.Array) return rows;
            foreach (var entry in array.EnumerateArray())
            {
                var item = Text(entry, "item");
                // Entries without a usable item name are dropped silently, while the rest of the
                // list is kept.
                if (item.Length == 0) continue;
                var info = entry.TryGetProperty("info", out var raw) ? ItemInfoPayload.Parse(raw.GetRawText()) : null;
                // Only maximum is bounded: for example, 1500 becomes 999 and -4 becomes 0. Price
                // and held pass through unclamped.
                rows.Add(new ShopItem(item, Number(entry, "price"), Math.Clamp(Number(entry, "maximum"), 0, 999), Number(entry, "held"), Text(entry, "reason"), info));
            }
            return rows;
        }

        internal static string Text(JsonElement root, string key)
            => root.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() ?? "" : "";

        /// <summary>
        /// TryGetInt32 returns false for 2.5 or 3000000000, giving 0. A string value throws
        /// InvalidOperationException, which Parse turns into null.
        /// </summary>
        private static int Number(JsonElement root, string key)
            => root.TryGetProperty(key, out var property) && property.TryGetInt32(out var value) ? value : 0;
    }

    public sealed record ShopItem(string Item, int Price, int Maximum, int Held, string Reason, ItemInfo? Info);

    public sealed record ShopResult(string Vendor, string Message)
    {
        /// <summary>
        /// Unlike ShopSnapshot, an empty vendor is accepted here, and missing fields simply become
        /// empty strings.
        /// </summary>
        public static ShopResult? Parse(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                return new ShopResult(ShopSnapshot.Text(document.RootElement, "vendor"), ShopSnapshot.Text(document.RootElement, "message"));
            }
            catch (JsonException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
    }
}
