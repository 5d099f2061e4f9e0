namespace ObleFen.Game.Ui;

using System.Globalization;

/// <summary>UI value labels for row values that are stored-or-"-".</summary>
public static class StatLabel
{
	/// <summary>Row-style nullable value: "-" when absent, InvariantCulture digits otherwise.</summary>
	public static string Dash(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "-";
}
