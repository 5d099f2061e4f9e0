using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// The reply body of <c>18-s OK</c>, <c>18-q OK</c> and the bare <c>18-s</c> push — mirrors the server's
/// <c>Fenvofen.Shared.CraftSnapshot</c>. Parses the HAVE count, the learned flag, the catalogue data and the
/// per-variant split (tradeable/vendorSellable/questKey) of each material.
/// <para>
/// <b>Quirk — the server sends an EMPTY JSON OBJECT</b> (<c>{}</c>), NOT an array, for an empty list.
/// <see cref="Parse" /> reads that empty object as an empty list and every other list as an array.
/// Mirrors the client's <c>ClientCraftProtocol.ParseCraftSnapshot</c>.
/// </para>
/// </summary>
public sealed record CraftSnapshot(
    string Profession,
    int CraftLevel,
    int XpTotal,
    bool Queued,
    IReadOnlyList<CraftRecipe> Recipes)
{
    // A string array of the professions; absent, it stays empty.
    public IReadOnlyList<string> Professions { get; init; } = Array.Empty<string>();
    /// <summary>
    /// One bad field anywhere fails the whole snapshot: the result is null, never a partial recipe
    /// list.
    /// </summary>
    public static CraftSnapshot? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var recipes = new List<CraftRecipe>();
            // Recipes and inputs take an array or the empty-object sentinel; a non-empty object
            // throws inside Entries and the parse returns null.
            foreach (var recipe in Entries(root.GetProperty("recipes")))
            {
                var inputs = new List<CraftInput>();
                foreach (var input in Entries(recipe.GetProperty("inputs")))
                {
                    // HasVariantData keeps an absent "variants" apart from a present but empty
                    // one, though both leave Variants empty.
                    var hasVariants = input.TryGetProperty("variants", out var variantsProp);
                    // Number clamps, so "need": -3 reads as 0. "base" is optional but must be a
                    // bool when present. Each variant must carry tradeable and vendorSellable, or
                    // the parse fails.
                    inputs.Add(new CraftInput(Text(input, "item"), Text(input, "tier"), Number(input, "need"))
                    {
                        Catalog = ItemCatalogData.Read(input),
                        Base = input.TryGetProperty("base", out var bp) && bp.GetBoolean(),
                        HasVariantData = hasVariants,
                        Variants = hasVariants
                            ? Entries(variantsProp).Select(v => new CraftMaterialVariant(
                                Number(v, "slot"), Text(v, "key"), Number(v, "have"), v.GetProperty("tradeable").GetBoolean(),
                                Text(v, "questKey"), v.GetProperty("vendorSellable").GetBoolean())).ToArray()
                            : Array.Empty<CraftMaterialVariant>(),
                    });
                }
                // "learned" and each substitute's "tradeable" are required bools. A substitute's
                // "key" is optional and reads "" when absent or null.
                recipes.Add(new CraftRecipe(
                    Text(recipe, "product"),
                    Text(recipe, "category"),
                    Text(recipe, "tier"),
                    recipe.GetProperty("learned").GetBoolean(),
                    Number(recipe, "craftLevel"),
                    Number(recipe, "goldCost"),
                    Text(recipe, "profession"),
                    Text(recipe, "bench"),
                    inputs)
                {
                    Catalog = ItemCatalogData.Read(recipe),
                    // The optional fallback read — absent, SubstituteTier "" and Substitutes [].
                    SubstituteTier = recipe.TryGetProperty("substituteTier", out var subTier)
                        ? subTier.GetString() ?? "" : "",
                    Substitutes = recipe.TryGetProperty("substitutes", out var subs)
                        ? Entries(subs).Select(v => new CraftSubstitute(
                            Number(v, "slot"), Text(v, "item"), v.GetProperty("tradeable").GetBoolean(),
                            v.TryGetProperty("key", out var key) ? key.GetString() ?? "" : "")).ToArray()
                        : Array.Empty<CraftSubstitute>(),
                });
            }

            // Professions drops null and empty names, so ["", "smith"] reads as ["smith"].
            return new CraftSnapshot(
                Text(root, "profession"),
                Number(root, "craftLevel"),
                Number(root, "xpTotal"),
                root.GetProperty("queued").GetBoolean(),
                recipes)
            { Professions = root.TryGetProperty("professions", out var professions)
                ? Entries(professions).Select(value => value.GetString() ?? "").Where(value => value.Length > 0).ToArray()
                : Array.Empty<string>() };
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }      // a wrong value kind, or a non-empty object where a list belongs
        catch (KeyNotFoundException) { return null; }           // a missing field — a host calls Parse on arbitrary text
        catch (FormatException) { return null; }                // a number slot that is not a whole Int32
        catch (OverflowException) { return null; }              // a number out of range
    }

    /// <summary>Rows of a list: an empty OBJECT is the server's empty-list sentinel and reads as no rows; anything
    /// else is read as an array.</summary>
    private static List<JsonElement> Entries(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object && !value.EnumerateObject().Any()
            ? new List<JsonElement>()
            : value.EnumerateArray().ToList();

    /// <summary>
    /// A JSON null reads as ""; a number, bool or other non-string kind throws
    /// InvalidOperationException and fails the parse.
    /// </summary>
    private static string Text(JsonElement value, string key) => value.GetProperty(key).GetString() ?? "";

    /// <summary>Clamped at ZERO, never negative.</summary>
    private static int Number(JsonElement value, string key) => Math.Max(0, value.GetProperty(key).GetInt32());
}
