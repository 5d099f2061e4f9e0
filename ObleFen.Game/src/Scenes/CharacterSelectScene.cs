/*
 * Shows the account's characters in three stacked slots, of which only the first is usable and the
 * other two are always drawn locked. Update turns Enter, a create-button click or a sign-out click
 * into calls on the shared NetSession. NextScene and Draw then read that session's sign-out, boot
 * and auth state, so this scene keeps no selection state of its own.
 */
using System.Collections.Generic;
using ObleFen.Net.Session;
using ObleFen.Game.Ui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Scenes;

/// <summary>The character list: up to three slots; the highlighted slot plays on Enter or click, an empty one opens creation.</summary>
public sealed class CharacterSelectScene : IScene
{
    private const int SlotCount = 3;

    private readonly NetSession _session;
    private readonly UiContext _ui;
    /// <summary>
    /// Pointer position in logical coordinates, or (-1, -1) when the pointer is outside the window.
    /// Every bounds rectangle here lies at positive coordinates, so the sentinel never hits a
    /// button.
    /// </summary>
    private Point _mouse = new(-1, -1);

    public CharacterSelectScene(NetSession session, UiContext ui)
    {
        _session = session;
        _ui = ui;
        foreach (var character in _session.Auth.Characters)
            AuthChrome.WarmAvatar(_ui, character.BodyModel, character.Head);
    }

    /// <summary>Sign-out and a won login race return to sign-in; zone load navigates once.</summary>
    public IScene NextScene() =>
        _session.SignedOut ? new LoginScene(_session, _ui) :
        _session.Flow.State == BootState.InWorld ? new WorldScene(_session, _ui) :
        _session.Auth.State == AuthState.Creating ? new CreateScene(_session, _ui) : this;

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
        // Sign-out is checked first and returns at once, so the same click cannot also activate a
        // slot.
        if (pointer.Clicked && SignOutBounds.Contains(_mouse))
        {
            _session.SignOut();
            return;
        }
        // A click counts only on the create button and only when the list is empty. With
        // characters present, only Enter activates.
        bool activate = keys.Pressed(Keys.Enter) ||
            _session.Auth.Characters.Count == 0 && pointer.Clicked && CreateButtonBounds.Contains(_mouse);
        // Acts only while SelectingCharacter, so a repeated Enter during Launching does nothing. With
        // characters present, Enter plays the first one; with none, Enter or a click on the create
        // button begins creation.
        if (activate && _session.Auth.State == AuthState.SelectingCharacter)
        if (_session.Auth.Characters.Count > 0) _session.EnterWorld(_session.Auth.Characters[0]);
        else _session.Auth.BeginCreate();
    }
    public void OnTextInput(char character) { }

    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_ui, batch));

    public void Draw(IUiCanvas canvas)
    {
        AuthChrome.Backdrop(canvas);
        AuthChrome.Heading(canvas, "SELECT CHARACTER");
        AuthChrome.Button(canvas, _ui.Font, SignOutBounds, "Sign out", !_session.SigningOut, _mouse);
        IReadOnlyList<CharacterSummary> characters = _session.Auth.Characters;
        // Only slot 0 maps to a character. When the list is empty it gets null and draws the
        // create button instead.
        DrawUsableSlot(canvas, SlotBounds(0), characters.Count > 0 ? characters[0] : null);
        DrawLockedSlots(canvas);
        bool entering = _session.Auth.State == AuthState.Launching;
        // An error takes precedence over the Launching message. Either one goes to the status
        // line; otherwise the key hint is shown.
        string status = _session.Error is { } error ? "Error: " + error :
            entering ? "Entering world..." : "ENTER  play / create the highlighted slot";
        if (_session.Error is not null || entering) AuthChrome.Status(canvas, status, 636, _session.Error is not null);
        else UiChrome.Hints(canvas, _ui.Font, new(324, 626, 440, 30), status.Trim());
    }

    private void DrawUsableSlot(IUiCanvas canvas, Rectangle box, CharacterSummary? character)
    {
        canvas.DrawNineSlice("ui.panel", box, Color.White, null);
        canvas.DrawNineSlice("ui.slot.highlight", box, Color.White, null);
        if (character is not null)
        {
            // The avatar well is inset 14 px on each side. For slot 0 at (324, 168, 440, 116) it
            // is 88 by 88 at (338, 182), and the text starts at x 446.
            Rectangle well = new(box.X + 14, box.Y + 14, 88, box.Height - 28);
            canvas.DrawNineSlice("ui.inset", well, Color.White, null);
            AuthChrome.Avatar(canvas, character.BodyModel, character.Head, well, new(20, 32));
            int textX = well.Right + 20;
            canvas.Text(character.Name, textX, box.Y + 18, AuthChrome.Ink, 2);
            canvas.Text("Commander", textX, box.Y + 54, UiChrome.Muted, 1);
            canvas.Text("ENTER to play", textX, box.Y + 78, AuthChrome.Gold, 1);
            return;
        }
        AuthChrome.Button(canvas, _ui.Font, CreateButtonBounds, "+  CREATE CHARACTER",
            _session.Auth.State == AuthState.SelectingCharacter, _mouse);
    }
    private static Rectangle SignOutBounds => new(464, 680, 160, 36);
    /// <summary>
    /// Slots are 116 tall on a 132 stride, so slots 1 and 2 start at y 300 and y 432.
    /// </summary>
    private static Rectangle SlotBounds(int slot) => new(324, 168 + slot * 132, 440, 116);
    /// <summary>
    /// Centred 220 by 36 in slot 0: the slot (324, 168, 440, 116) has centre (544, 226), which
    /// gives (434, 208, 220, 36).
    /// </summary>
    private static Rectangle CreateButtonBounds => new(SlotBounds(0).Center.X - 110, SlotBounds(0).Center.Y - 18, 220, 36);

    private static void DrawLockedSlots(IUiCanvas canvas)
    {
        for (int slot = 1; slot < SlotCount; slot++)
        {
            Rectangle box = SlotBounds(slot);
            canvas.DrawNineSlice("ui.card.locked", box, Color.White, null);
            canvas.DrawIcon("ui.icon.lock", new(box.Center.X - 12, box.Center.Y - 28, 24, 24), UiChrome.Muted);
            canvas.TextCentered("LOCKED", box.Center.X, box.Center.Y + 8, UiChrome.Muted, 1);
        }
    }
}
