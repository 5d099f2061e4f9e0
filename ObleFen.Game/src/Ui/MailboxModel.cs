/*
 * Holds mailbox view state: the active folder, the selected row, the open letter's id and the ids
 * read so far. Refresh swaps in new lists and clamps the selection to them. Read state exists only
 * in this object.
 */
using ObleFen.Net.Wire;
namespace ObleFen.Game.Ui;public sealed class MailboxModel{IReadOnlyList<MailMessage> _inbox=Array.Empty<MailMessage>();IReadOnlyList<MailMessage> _sent=Array.Empty<MailMessage>();int? _openId;readonly HashSet<int> _read=new();
public MailboxFolder Folder{get;private set;}
public int Index{get;private set;}
public IReadOnlyList<MailMessage> Rows=>Folder==MailboxFolder.Inbox?_inbox:_sent;
/// <summary>
/// Looking the letter up by id keeps it open across a Refresh that reorders rows; it yields null
/// once that id is gone.
/// </summary>
public MailMessage OpenLetter{get{if(_openId is not int id)return null;return Rows.FirstOrDefault(m=>m.Id==id);}}
/// <summary>
/// A read letter that still has an attachment keeps counting.
/// </summary>
public int InboxCount{get{return _inbox.Count(m=>IsUnread(m)||m.HasAttachment);}}
public bool CanClaim=>Folder==MailboxFolder.Inbox&&OpenLetter?.HasAttachment==true;
public bool CanReply=>Folder==MailboxFolder.Inbox&&OpenLetter is{}m&&!m.IsSystem;
public string EmptyTitle{get{if(Folder!=MailboxFolder.Inbox)return "No sent letters yet";return "No letters yet";}}
public string EmptyDescription=>Folder==MailboxFolder.Inbox?"Letters from other adventurers will arrive here.":"Letters you send to other adventurers will appear here.";
public bool IsUnread(MailMessage mail)=>!_read.Contains(mail.Id);
/// <summary>
/// With 3 rows, Index 5 clamps to 2; an empty list gives 0.
/// </summary>
public void Refresh(IReadOnlyList<MailMessage> inbox,IReadOnlyList<MailMessage> sent){_inbox=inbox;_sent=sent;Index=Math.Clamp(Index,0,Math.Max(0,Rows.Count-1));if(OpenLetter is null)_openId=null;}
public void SwitchFolder(MailboxFolder folder){Folder=folder;Index=0;Back();}
public void Select(int index){Index=Math.Clamp(index,0,Math.Max(0,Rows.Count-1));}
/// <summary>
/// Adding Rows.Count keeps small negative deltas non-negative; Index 0 with delta -1 over 4 rows
/// gives 3.
/// </summary>
public void MoveSelection(int delta){if(Rows.Count>0)Index=(Index+delta+Rows.Count)%Rows.Count;}
/// <summary>
/// Only inbox letters are marked read; sent letters never enter the set.
/// </summary>
public void Open(){if(Rows.Count==0)return;_openId=Rows[Index].Id;if(Folder==MailboxFolder.Inbox)_read.Add(_openId.Value);}
public void Back()=>_openId=null;}
