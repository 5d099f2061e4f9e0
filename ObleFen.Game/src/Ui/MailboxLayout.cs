/*
 * Computes the mailbox window's screen rectangles from fixed pixel offsets, recomputing each one
 * on every access. Everything derives from Bounds, which switches to a narrower window shifted
 * right while Composing is set. The sidebar holds the compose and folder buttons, and Main holds
 * the list rows, the empty-state envelope and button, the letter view, or the compose fields. Send
 * and Cancel reuse the Claim and Reply rectangles.
 */
using Microsoft.Xna.Framework;
namespace ObleFen.Game.Ui;public sealed class MailboxLayout{public const int VisibleRows=8;public bool Composing{get;set;}
/// <summary>
/// Rows step 46 pixels but are 44 tall, leaving a 2-pixel gap; row 0 starts at Main.Y+28 and row 1
/// at Main.Y+74.
/// </summary>
public Rectangle Bounds=>Composing?new(444,114,620,584):new(164,114,760,584);public Rectangle Title=>WindowTitleBar.ForWindow(Bounds).Bounds;public WindowTitleBar Chrome=>new(Title);public Rectangle Close=>Chrome.CloseButton;public Rectangle Sidebar=>new(UiChrome.WindowContent(Bounds).X,Title.Bottom+8,148,Bounds.Height-148);public Rectangle Compose=>new(Sidebar.X+8,Sidebar.Y+10,Sidebar.Width-16,36);public Rectangle Inbox=>new(Compose.X,Compose.Bottom+12,Compose.Width,32);public Rectangle Sent=>new(Inbox.X,Inbox.Bottom+4,Inbox.Width,32);public Rectangle Main=>new(Sidebar.Right+16,Sidebar.Y+8,Bounds.Right-Sidebar.Right-30,Sidebar.Height-16);public Rectangle Row(int index)=>new(Main.X,Main.Y+28+index*46,Main.Width,44);public Rectangle Envelope=>new(Main.Center.X-32,Main.Center.Y-94,64,64);public Rectangle Write=>new(Main.Center.X-76,Main.Center.Y+46,152,32);
/// <summary>
/// Fields 0 and 1 are single-line, field 2 is 110 tall, and index 3 onward stacks at a 32-pixel
/// pitch from Main.Y+230, so field 4 sits at Main.Y+262.
/// </summary>
public Rectangle Back=>new(Main.X,Main.Y,100,28);public Rectangle Body=>new(Main.X,Main.Y+108,Main.Width,160);public Rectangle Attachments=>new(Main.X,Body.Bottom+14,Main.Width,100);public Rectangle Claim=>new(Main.X,Main.Bottom-32,116,32);public Rectangle Reply=>new(Claim.Right+12,Claim.Y,100,32);public Rectangle Field(int index)=>index switch{0=>new(Main.X+60,Main.Y+30,Main.Width-60,28),1=>new(Main.X+60,Main.Y+68,Main.Width-60,28),2=>new(Main.X+60,Main.Y+106,Main.Width-60,110),_=>new(Main.X+60,Main.Y+230+(index-3)*32,Main.Width-60,28)};public Rectangle Send=>Claim;public Rectangle Cancel=>Reply;public Rectangle Message=>new(Bounds.X+16,Sidebar.Bottom+4,Bounds.Width-32,64);public Rectangle Footer=>new(Bounds.X+16,Bounds.Bottom-36,Bounds.Width-32,30);}
