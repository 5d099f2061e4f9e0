using ObleFen.Net.Session;

using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

// One visual line of chat: which message it came from, the text to draw, and where within that message it
// starts — `0` for a message's own first row.
//
// The row also carries exactly what drawing it reads, settled once where the message's colours and
// measurements are already in hand, so the per-frame paint is a lookup rather than a recompute: the body's
// colour, the sender span the purple run sits on, and where that span starts and ends across the line.
public sealed record ChatRow(ChatLine Message, string Text, int Start, Color BodyColor, (int Start, int Length) SenderRange, int SenderOffset, int AfterSenderOffset);
