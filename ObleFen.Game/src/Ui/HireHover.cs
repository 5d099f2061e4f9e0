/*
 * Tracks which recruitable figure the pointer is over, whether it is within recruit range, and
 * whether the pointer is on its floating hire button. Update returns a recruit message only when
 * an in-range button is clicked.
 */
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

// Hover state over recruitable figures in the world, with the small hire
// button floating above the hovered figure.
public sealed class HireHover
{
    public RecruitCandidate Candidate { get; private set; }
    public bool Enabled { get; private set; }
    public bool ButtonHovered { get; private set; }

    /// <summary>
    /// The button is 46 wide, centred on the candidate's X, with its top 62 pixels above the
    /// candidate's Y.
    /// </summary>
    public static Rectangle ButtonRect(RecruitCandidate candidate)
        => new Rectangle(candidate.X - 23, candidate.Y - 62, 46, 18);

    public void Clear()
    {
        Candidate = null;
        Enabled = false;
        ButtonHovered = false;
    }

    public OutgoingMessage Update(WorldFlow flow, PointerTracker pointer)
    {
        Clear();
        if (!pointer.Inside) return null;
        foreach (var candidate in flow.RecruitCandidates)
        {
            var button = ButtonRect(candidate);
            bool overButton = button.Contains(pointer.X, pointer.Y);
            // A hit on either the button or the figure's own rectangle counts, and the first match
            // in list order wins.
            if (!overButton && !WorldHover.FigureRect(candidate.X, candidate.Y).Contains(pointer.X, pointer.Y))
                continue;
            Candidate = candidate;
            Enabled = flow.Interactions.IsWithinRecruitRange(candidate);
            ButtonHovered = overButton;
            return Enabled && pointer.Clicked && ButtonHovered ? flow.BuildRecruit(candidate) : null;
        }
        return null;
    }
}
