/*
 * Builds the crafting view from a server snapshot. CraftModel groups recipes into sections of
 * CraftRow by category, and each row works out up front whether it can be crafted and why not. A
 * learned-only filter and the expanded categories are kept in a preferences object. CraftPicker
 * walks the player through a craft as a series of menus: an optional choice between base materials
 * and a substitute, then a choice of material variants for each input, then a confirm step. The
 * caller shows Title and Options, passes the chosen index to Choose, and reads them again after
 * each call. Choose returns the craft request as JSON only at the confirm step.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ObleFen.Game.Ui;

public sealed class CraftModel
{
    private readonly CraftPreferences _preferences;
    /// <summary>
    /// A null argument gets fresh defaults. Any preferences object passed in is shared and changed
    /// directly by the toggles below.
    /// </summary>
    public CraftModel(CraftPreferences? preferences) => _preferences = preferences ?? new();
    private IReadOnlyList<CraftSection> _allSections = Array.Empty<CraftSection>();
    public bool ShowOnlyUnlocked
    {
        get => _preferences.ShowOnlyUnlocked;
        set => _preferences.ShowOnlyUnlocked = value;
    }
    public IReadOnlyList<CraftSection> Sections { get; private set; } = Array.Empty<CraftSection>();
    public bool ViewOnly { get; private set; }
    public CraftSnapshot? Snapshot { get; private set; }
    public int Gold { get; private set; }
    public bool IsExpanded(string category) => _preferences.IsExpanded(category);
    public void ToggleCategory(string category) => _preferences.ToggleCategory(category);
    public void ExpandAll() => _preferences.ExpandAll();
    public void CollapseAll() => _preferences.CollapseAll();

    public void Refresh(CraftSnapshot? snapshot, Func<string, int> have, int gold, IReadOnlySet<string> benches)
    {
        Snapshot = snapshot;
        Gold = gold;
        // With no bench in range the window is view-only.
        ViewOnly = benches.Count == 0;
        // Grouping is ordinal and case-sensitive, and sections keep the order in which each
        // category first appears. The snapshot! use is safe because a null snapshot yields no
        // recipes, so no row is built.
        _allSections = (snapshot?.Recipes ?? Array.Empty<CraftRecipe>()).GroupBy(recipe => recipe.Category, StringComparer.Ordinal)
            .Select(group => new CraftSection(group.Key, group.Count(recipe => recipe.Learned), group.Count(),
                group.Select(recipe => new CraftRow(recipe, snapshot!, have, gold, benches)).ToArray())).ToArray();
        Rebuild();
    }

    /// <summary>
    /// Sections is cached, so callers must call this after changing ShowOnlyUnlocked. The filtered
    /// sections keep their original learned and total counts, because with only replaces Rows.
    /// Sections left with no rows are dropped.
    /// </summary>
    public void Rebuild()
        => Sections = ShowOnlyUnlocked
            ? _allSections.Select(section => section with { Rows = section.Rows.Where(row => row.Recipe.Learned).ToArray() })
                          .Where(section => section.Rows.Count > 0).ToArray()
            : _allSections;
}

public sealed class CraftPicker
{
    private readonly CraftRecipe _recipe;
    private CraftSubstitute? _substitute;
    private IReadOnlyList<CraftInput> _inputs = Array.Empty<CraftInput>();
    private int _inputIndex;
    private int _remaining;
    private List<CraftMaterialVariant> _variants = new();
    /// <summary>
    /// Maps each item name to the variant slices chosen for it. Each slice is a {Slot, Key,
    /// Quantity} entry that is serialized at confirm.
    /// </summary>
    private readonly Dictionary<string, List<object>> _allocations = new(StringComparer.Ordinal);
    private readonly List<string> _spent = new();
    private bool _choosingMode;
    private bool _confirming;
    public string Title { get; private set; } = "";
    public IReadOnlyList<string> Options { get; private set; } = Array.Empty<string>();

    public CraftPicker(CraftRecipe recipe)
    {
        // The choice step appears only when substitutes exist. Option 0 means base materials, and
        // option k means Substitutes[k-1].
        _recipe = recipe; _choosingMode = recipe.Substitutes.Count > 0;
        if (_choosingMode)
        {
            Title = "Use base materials or a grade III item?";
            string baseLabel = string.Join(" + ", recipe.Inputs.Where(input => input.Base)
                .Select(input => $"{input.Need} {input.Item}"));
            Options = new[] { "Use " + baseLabel }.Concat(recipe.Substitutes
                .Select(s => $"Use {s.Item} ({(s.Tradeable ? "Tradeable" : "Bound")}, slot {s.Slot})")).ToArray();
        }
        else BeginInputs();
    }

    public string? Choose(int index)
    {
        // Out-of-range indices are ignored. This includes every index in the shortage state, where
        // Options is empty, so the picker stays stuck there.
        if (index < 0 || index >= Options.Count) return null;
        // At confirm, index 0 returns the request JSON. The state does not change, so repeated
        // calls return the same JSON.
        if (_confirming) return JsonSerializer.Serialize(new
        {
            _recipe.Product,
            Substitute = _substitute is null ? null : new { Slot = _substitute.Slot, _substitute.Item, _substitute.Key },
            Allocations = _allocations
        });
        if (_choosingMode)
        {
            _substitute = index == 0 ? null : _recipe.Substitutes[index - 1]; _choosingMode = false; BeginInputs();
        }
        else
        {
            var variant = _variants[index]; var input = _inputs[_inputIndex];
            // The spend is capped by both the amount still needed and the stock of that variant.
            // For example, with 5 needed and a variant holding 3, it spends 3, leaves 2, removes
            // that variant and shows the list again.
            int quantity = Math.Min(_remaining, variant.Have);
            if (quantity < 1) return null;
            RecordAllocation(input, variant, quantity);
            _spent.Add($"{quantity} {input.Item} ({Binding(variant)})");
            _remaining -= quantity; _variants.RemoveAt(index);
            if (_remaining == 0) { _inputIndex++; NextInput(); } else ShowVariants();
        }
        return null;
    }

    private void BeginInputs()
    {
        // Choosing a substitute drops the base inputs, and the substitute is listed first in the
        // spend summary.
        _inputs = _recipe.Inputs.Where(i => _substitute == null || !i.Base).ToArray();
        if (_substitute != null) _spent.Add(_substitute.Item);
        NextInput();
    }

    private void NextInput()
    {
        // Inputs with zero or one variant are settled without asking. The loop stops at the first
        // input with several variants, and the player's choices then resume it through Choose.
        while (_inputIndex < _inputs.Count)
        {
            var input = _inputs[_inputIndex]; int have = input.Variants.Sum(variant => variant.Have);
            // Shortage is checked only when variant data exists, and it ends the flow with no
            // options.
            if ((input.HasVariantData || input.Variants.Count > 0) && have < input.Need)
            {
                Title = $"Not enough {input.Item}: {have} available, {input.Need} needed. Cancel to choose another route.";
                Options = Array.Empty<string>(); return;
            }
            if (input.Variants.Count > 1)
            {
                // Variants with no stock are hidden. The total stock already covers Need here, so
                // the choices can always finish the input.
                _remaining = input.Need; _variants = input.Variants.Where(v => v.Have > 0).ToList(); ShowVariants(); return;
            }
            // A single variant takes the whole need. An input with no variants is only listed in
            // the summary and gets no allocation entry.
            if (input.Variants.Count == 1) RecordAllocation(input, input.Variants[0], input.Need);
            _spent.Add($"{input.Need} {input.Item}"); _inputIndex++;
        }
        _confirming = true;
        Title = $"Spend {string.Join(", ", _spent)} + {_recipe.GoldCost} gold for {_recipe.Product}?";
        Options = new[] { "Confirm craft" };
    }

    private void RecordAllocation(CraftInput input, CraftMaterialVariant variant, int quantity)
    {
        // Repeated picks for the same item add to one list.
        if (!_allocations.TryGetValue(input.Item, out var allocations)) _allocations[input.Item] = allocations = new();
        allocations.Add(new { variant.Slot, variant.Key, Quantity = quantity });
    }

    private void ShowVariants()
    {
        Title = $"Choose {_inputs[_inputIndex].Item}: {_remaining} still needed";
        Options = _variants.Select(v => $"{Binding(v)} — {v.Have} available (spend {Math.Min(v.Have, _remaining)})").ToArray();
    }

    private static string Binding(CraftMaterialVariant variant)
        => $"{(variant.Tradeable ? "Tradeable" : "Bound")}{(variant.QuestKey.Length > 0 ? " · Quest " + variant.QuestKey : "")}{(variant.VendorSellable ? "" : " · Cannot sell")} · Slot {variant.Slot}";
}

/// <summary>
/// Works out one recipe's material and gold amounts and joins every reason it can't be crafted yet
/// into a single string.
/// </summary>
public sealed class CraftRow
{
    public CraftRow(CraftRecipe recipe, CraftSnapshot snapshot, Func<string, int> have, int gold,
        IReadOnlySet<string> benches)
    {
        Recipe = recipe;
        // Inputs keeps the order of recipe.Inputs, and the loop below relies on that to match each
        // amount to its recipe input by index.
        Inputs = recipe.Inputs.Select(input => new CraftAmount(input.Item, input.Tier, have(input.Item), input.Need)
        { Catalog = input.Catalog }).ToArray();
        Gold = new("Gold", "", gold, recipe.GoldCost);

        var reasons = new List<string>();
        if (!recipe.Learned) reasons.Add("Recipe needed");
        // An empty recipe profession means any profession is allowed, and the comparison ignores
        // case.
        if (recipe.Profession.Length > 0 && !string.Equals(recipe.Profession, snapshot.Profession,
            StringComparison.OrdinalIgnoreCase)) reasons.Add($"Profession: {recipe.Profession} (have {(snapshot.Profession.Length == 0 ? "None" : snapshot.Profession)})");
        if (snapshot.CraftLevel < recipe.CraftLevel) reasons.Add($"Craft Lv {recipe.CraftLevel}+ (have {snapshot.CraftLevel})");
        for (int i = 0; i < Inputs.Count; i++)
        {
            var input = Inputs[i];
            // A missing base material is not reported when the recipe has substitutes, because the
            // player may still take the substitute route. CraftPicker checks stock once the route
            // is chosen.
            bool deferredVariantCheck = recipe.Inputs[i].Base && recipe.Substitutes.Count > 0;
            if (!input.Met && !deferredVariantCheck)
                reasons.Add($"{input.Item} {input.Have}/{input.Need}");
        }
        if (!Gold.Met) reasons.Add($"Gold {gold}/{recipe.GoldCost}");
        // Having no bench always blocks crafting. A recipe with an empty bench name accepts any
        // bench, matched without regard to case.
        if (benches.Count == 0 || (recipe.Bench.Length > 0 && !benches.Any(bench => string.Equals(bench,
            recipe.Bench, StringComparison.OrdinalIgnoreCase)))) reasons.Add(
            recipe.Bench.Length == 0 ? "Stand at a bench" : "Stand at a " + recipe.Bench + " bench");
        if (snapshot.Queued) reasons.Add("A craft is already in progress");
        // An empty string here means nothing blocks crafting, which is what CanCraft tests.
        DisabledReason = string.Join(" · ", reasons);
    }

    public CraftRecipe Recipe { get; }
    public IReadOnlyList<CraftAmount> Inputs { get; }
    public CraftAmount Gold { get; }
    public string DisabledReason { get; }
    public bool CanCraft => DisabledReason.Length == 0;
    public string Requirements =>
        $"Craft Lv {Recipe.CraftLevel}+ · {(Recipe.Profession.Length == 0 ? "Any profession" : Recipe.Profession)} · {(Recipe.Bench.Length == 0 ? "Any bench" : Recipe.Bench + " bench")}";
}
