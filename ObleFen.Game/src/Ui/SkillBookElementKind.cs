namespace ObleFen.Game.Ui;

/// <summary>Which kind of selectable row an entry of <see cref="SkillBookLayout.Elements"/> is —
/// the Onion's skill_move2_view picks struct/action/book by index
/// (skill.swf/skill_move2_view.as).</summary>
public enum SkillBookElementKind { Header, Skill, Book }
