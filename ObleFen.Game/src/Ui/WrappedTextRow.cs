/*
 * One wrapped row of text paired with an integer Start value.
 */
namespace ObleFen.Game.Ui;

public readonly record struct WrappedTextRow(int Start, string Text);
