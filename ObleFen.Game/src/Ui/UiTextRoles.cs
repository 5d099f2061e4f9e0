namespace ObleFen.Game.Ui;

/// <summary>Text scales by role, passed where the font takes a scale.</summary>
public static class UiTextRoles
{
    public const int Small = 1;
}
