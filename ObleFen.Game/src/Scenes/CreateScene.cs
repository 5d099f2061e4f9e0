/*
 * Collects a new character's name, body and head through three keyboard rows and hands them to the
 * shared NetSession when Enter is pressed. _row selects which row receives input: typed and pasted
 * text go only to the name row, and Left/Right cycle the body or head index only on their own
 * rows. Draw renders the form, an avatar preview of the chosen body and head, and a status line
 * read from the session's auth state. NextScene returns to character select once that state is
 * SelectingCharacter.
 */
using ObleFen.Net.Session;
using ObleFen.Game.Ui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Scenes;

/// <summary>New-character form: name, body, head. Enter creates; Esc goes back.</summary>
public sealed class CreateScene : IScene
{
    private static readonly string[] Bodies = ["MaleGBod"]; // the only body that exists
    private static readonly string[] Heads = ["Head1", "Head2", "Head3", "Head4"];

    private const int RowName = 0, RowBody = 1, RowHead = 2, RowCount = 3;

    private readonly NetSession _session;
    private readonly UiContext _ui;
    private readonly ITextClipboard _clipboard;
    private string _name = "";
    /// <summary>
    /// Indices into Bodies and Heads, kept in range by Cycle.
    /// </summary>
    private int _body, _head;
    private int _row;

    public CreateScene(NetSession session, UiContext ui, ITextClipboard? clipboard = null)
    {
        _session = session;
        _ui = ui;
        _clipboard = clipboard ?? new SdlTextClipboard();
        foreach (string body in Bodies) AuthChrome.WarmAvatar(_ui, body, "");
        foreach (string head in Heads) AuthChrome.WarmAvatar(_ui, "", head);
    }

    private static Rectangle FormBounds { get; } = new(224, 190, 400, 300);
    /// <summary>
    /// Rows stack on a 54 px stride inside the form, so row 1 is (356, 302, 244, 30).
    /// </summary>
    private static Rectangle RowBounds(int row) => new(FormBounds.X + 132, FormBounds.Y + 58 + row * 54, FormBounds.Width - 156, 30);

    public IScene NextScene() =>
        _session.Auth.State == AuthState.SelectingCharacter ? new CharacterSelectScene(_session, _ui) : this;

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        // Escape cancels only while Creating and returns at once, so no other key in the same
        // frame is handled.
        if (keys.Pressed(Keys.Escape) && _session.Auth.State == AuthState.Creating)
        {
            _session.Auth.CancelCreate();
            return;
        }

        // Adding RowCount - 1 before the modulus keeps the index non-negative: from row 0, Up
        // gives (0 + 2) % 3 = 2, the head row.
        if (keys.Pressed(Keys.Up)) _row = (_row + RowCount - 1) % RowCount;
        if (keys.Pressed(Keys.Down)) _row = (_row + 1) % RowCount;
        if (TextField.Clicked(pointer, RowBounds(RowName))) _row = RowName;
        // Paste is gated on the name row and uses the same 16-character limit and character filter
        // as typed input in OnTextInput.
        _name = TextField.Paste(_name, keys, _row == RowName, _clipboard, 16, AcceptsNameCharacter);
        if (_row == RowBody) Cycle(keys, ref _body, Bodies.Length);
        else if (_row == RowHead) Cycle(keys, ref _head, Heads.Length);

        // Needs at least 3 characters and fires only while Creating, so Enter during CreatePending
        // sends nothing more.
        if (keys.Pressed(Keys.Enter) && _name.Length >= 3 && _session.Auth.State == AuthState.Creating)
        _session.CreateCharacter(_name, Bodies[_body], Heads[_head]);
    }

    public void OnTextInput(char character)
    {
        if (_row == RowName) _name = TextField.Input(_name, character, 16, AcceptsNameCharacter);
    }

    /// <summary>
    /// This filter is passed to TextField for both typing and pasting, and it accepts ASCII letters
    /// and digits only.
    /// </summary>
    private static bool AcceptsNameCharacter(char character) =>
        character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_ui, batch));

    public void Draw(IUiCanvas canvas)
    {
        AuthChrome.Backdrop(canvas);
        AuthChrome.Heading(canvas, "CREATE CHARACTER");
        Rectangle form = FormBounds;
        Rectangle content = AuthChrome.Panel(canvas, _ui.Font, form, "APPEARANCE");
        DrawRow(canvas, content, "NAME", _name.Length > 0 ? _name : "...", RowBounds(RowName), _row == RowName, caret: true);
        DrawRow(canvas, content, "BODY", Choice("Body", _body, Bodies.Length), RowBounds(RowBody), _row == RowBody);
        DrawRow(canvas, content, "HEAD", Choice("Head", _head, Heads.Length), RowBounds(RowHead), _row == RowHead);
        // The preview panel sits 24 px right of the form, at x 648, with the form's top and
        // height.
        Rectangle previewWell = new(form.Right + 24, 190, 240, 300);
        Rectangle preview = AuthChrome.Panel(canvas, _ui.Font, previewWell, "PREVIEW");
        DrawPreview(canvas, preview);
        UiChrome.Hints(canvas, _ui.Font, new(form.X + 14, form.Bottom + 8, previewWell.Right - form.X - 28, 32),
            "UP/DOWN row · LEFT/RIGHT change · ENTER create · ESC back");
        // The CreatePending message takes precedence over a creation error.
        string status = _session.Auth.State == AuthState.CreatePending ? "Creating..." : _session.Auth.CreationError ?? "";
        AuthChrome.Status(canvas, status, form.Bottom + 56, _session.Auth.CreationError is not null);
    }

    /// <summary>
    /// With a single choice no arrows are drawn, so Bodies reads "Body 1", while head index 1 of 4
    /// reads "&lt; Head 2 / 4 &gt;".
    /// </summary>
    private static string Choice(string label, int index, int count) =>
        count <= 1 ? $"{label} {index + 1}" : $"< {label} {index + 1} / {count} >";

    private static void Cycle(KeyTracker keys, ref int index, int count)
    {
        // Wraps in both directions: with count 4, Left from 0 gives 3, and with the single body
        // (count 1) the index stays 0.
        if (keys.Pressed(Keys.Left)) index = (index + count - 1) % count;
        if (keys.Pressed(Keys.Right)) index = (index + 1) % count;
    }

    private void DrawRow(IUiCanvas canvas, Rectangle content, string label, string value,
        Rectangle bounds, bool active, bool caret = false)
    {
        AuthChrome.FormRow(canvas, content, bounds.Y, label, active);
        TextField.Draw(canvas, _ui.Font, bounds, value, active, AuthChrome.Ink, caret: caret);
    }

    private void DrawPreview(IUiCanvas canvas, Rectangle well)
    {
        canvas.DrawNineSlice("ui.inset", well, Color.White);
        AuthChrome.Avatar(canvas, Bodies[_body], Heads[_head], well, new Point(28, 48));
    }
}
