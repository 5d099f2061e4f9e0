/*
 * One laid-out skill book row: its kind, screen rectangle, section, and an optional skill and
 * book.
 */
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

public sealed record SkillBookElement(
    SkillBookElementKind Kind,
    Rectangle Bounds,
    SkillBookSection Section,
    SkillBookSkill? Skill = null,
    ApplicableBook? Book = null);
