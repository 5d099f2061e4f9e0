/*
 * Finds the skill row under the pointer and keeps its tooltip cached between calls. Each Update
 * hit-tests the layout's visible elements, resets the scroll and cache when the hovered skill
 * changes, and applies Shift plus wheel scrolling. It rebuilds the tooltip only when there is
 * none, the body rectangle moved, or the scroll differs, then reads the clamped scroll back from
 * it.
 */
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>Resolves pointer position into the hovered skill and its tooltip.</summary>
public sealed class SkillBookHover
{
    private readonly BitmapFont _font;

    public SkillBookHover(BitmapFont font) => _font = font;

    public SkillBookSkill? Skill { get; private set; }

    public SkillBookTooltipLayout? Tooltip { get; private set; }

    private SkillBookSkill? _cachedSkill;
    private Rectangle _cachedBody;
    private SkillBookTooltipLayout? _cachedTooltip;
    private int _scroll;

    public void Clear()
    {
        Skill = null;
        Tooltip = null;
    }

    /// <summary>Recompute the hovered skill and tooltip. The mouse wheel scrolls the ladder while Shift is held;
    /// the scroll resets when the hovered skill changes.</summary>
    public bool Update(SkillBookLayout layout, Point mouse, int wheelNotches = 0, bool shift = false)
    {
        Skill = FindSkill(layout, mouse);
        // This compares by reference, so a new skill object for the same skill still counts as a
        // change and resets the scroll.
        if (!ReferenceEquals(_cachedSkill, Skill))
        {
            _scroll = 0;
            _cachedTooltip = null;
            _cachedSkill = Skill;
        }

        if (Skill is null) { Tooltip = null; return false; }
        if (shift)
            _scroll = Math.Max(0, _scroll - wheelNotches * 3);
        if (_cachedTooltip is null || _cachedBody != layout.Body || _cachedTooltip.Scroll != _scroll)
        {
            _cachedTooltip = new SkillBookTooltipLayout(
                Skill, layout.Body, (text, width) => _font.Wrap(text, width, 1), _font.LineHeight, _scroll);
            _cachedBody = layout.Body;
        }

        Tooltip = _cachedTooltip;
        // Taking the tooltip's clamped value stops extra notches past the end from building up
        // unseen scroll.
        _scroll = Tooltip.Scroll;
        return shift;
    }

    private static SkillBookSkill? FindSkill(SkillBookLayout layout, Point mouse)
    {
        if (!layout.Body.Contains(mouse)) return null;
        foreach (var element in layout.Elements)
            if (element.Kind == SkillBookElementKind.Skill && element.Bounds.Contains(mouse))
                return element.Skill;
        return null;
    }
}
