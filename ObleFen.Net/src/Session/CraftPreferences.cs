/*
 * Keeps crafting-window display choices: expansion uses per-category overrides over a shared
 * default, so ExpandAll and CollapseAll reset every category by clearing overrides.
 */
namespace ObleFen.Net.Session;

/// <summary>Display preferences for the crafting window (category expansion, availability filter).</summary>
public sealed class CraftPreferences
{
    private readonly Dictionary<string, bool> _expanded = new(StringComparer.Ordinal);
    private bool _defaultExpanded = true;

    public bool ShowOnlyUnlocked { get; set; }

    public bool IsExpanded(string category) => _expanded.GetValueOrDefault(category, _defaultExpanded);
    /// <summary>
    /// Toggling a category with no override stores the inverse of the current default.
    /// </summary>
    public void ToggleCategory(string category) => _expanded[category] = !IsExpanded(category);
    public void ExpandAll() { _expanded.Clear(); _defaultExpanded = true; }
    public void CollapseAll() { _expanded.Clear(); _defaultExpanded = false; }
}
