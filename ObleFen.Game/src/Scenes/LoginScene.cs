/*
 * Runs the sign-in form. Each Update reads the pointer and keys to move focus between the email
 * and password fields, edits the focused one through a ref, toggles remember-me and calls Login.
 * Draw renders the same state plus a status line taken from NetSession. Session state governs
 * everything else: a pending sign-out retry takes over the button and input, Authenticating locks
 * the form, and NextScene leaves only once auth reaches SelectingCharacter. Update and Draw share
 * the pointer in _mouse and the static layout rectangles, so hit-testing and hover use the same
 * geometry.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;

namespace ObleFen.Game.Scenes;

/// <summary>Authentication scene with a decisive state transition without blocking the render thread.</summary>
public sealed class LoginScene : IScene
{
    private readonly NetSession _session;
    private readonly UiContext _ui;
    private readonly ITextClipboard _clipboard;
    private string _email;
    private string _password = "";
    private bool _remember;
    private bool _passwordActive;
    /// <summary>
    /// (-1,-1) marks the pointer as outside the window. Every layout rectangle lies at positive
    /// coordinates, so no Contains test or button hover can match it.
    /// </summary>
    private Point _mouse = new(-1, -1);

    public LoginScene(NetSession session, UiContext ui, ITextClipboard? clipboard = null)
    {
        _session = session;
        _ui = ui;
        _clipboard = clipboard ?? new SdlTextClipboard();
        _email = ui.Settings.LastEmail;
    }

    /// <summary>
    /// The scene stays current until the auth state reaches SelectingCharacter; a failed or pending
    /// sign-in keeps the form on screen.
    /// </summary>
    public IScene NextScene() => _session.Auth.State == AuthState.SelectingCharacter
        ? new CharacterSelectScene(_session, _ui)
        : this;

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        _mouse = pointer.Inside ? new(pointer.X, pointer.Y) : new(-1, -1);
        // No refused sign-out is ever locally announced as success.
        if (_session.SignOutNeedsRetry)
        {
            // While a sign-out retry is pending, only Enter or a click on the button (relabelled
            // in Draw) does anything. The return below skips focus changes, editing and sign-in
            // entirely.
            if (CanRetrySignOut && (keys.Pressed(Keys.Enter) ||
                (pointer.Clicked && SignInBounds.Contains(_mouse)))) _session.SignOut();
            return;
        }

        // SDL start-text provides TextInput, so there is no separate legacy typing handler.
        if (pointer.Clicked)
        {
            // Remember-me toggles only when the session reports it can remember and no sign-in is
            // in flight. Draw also shows the box unchecked while CanRemember is false.
            if (RememberBounds.Contains(_mouse) && _session.CanRemember &&
                _session.Auth.State != AuthState.Authenticating) _remember = !_remember;
        }
        if (TextField.Clicked(pointer, EmailBounds)) _passwordActive = false;
        if (TextField.Clicked(pointer, PasswordBounds)) _passwordActive = true;
        // Tab is read after the click checks, so clicking a field and pressing Tab in the same
        // frame ends with the other field focused.
        if (keys.Pressed(Keys.Tab)) _passwordActive = !_passwordActive;
        // ActiveField returns a ref to the backing field itself, so assigning Paste's result
        // stores it straight into _email or _password. Paste acts on whichever field is focused
        // after this frame's focus changes.
        ref var field = ref ActiveField();
        field = TextField.Paste(field, keys, true, _clipboard);
        if (keys.Pressed(Keys.Enter) || pointer.Clicked && SignInBounds.Contains(_mouse))
        {
            if (CanSignIn)
            {
                // Saved before Login, so the next LoginScene prefills this address from the same
                // setting.
                _ui.Settings.LastEmail = _email;
                _session.Login(_email, _password, _remember);
                // Emptying the password after Login makes CanSignIn false until it is retyped, so
                // a second Enter cannot resend the same credentials.
                _password = "";
            }
        }
    }
    public void OnTextInput(char character) { ref var field = ref ActiveField(); field = TextField.Input(field, character); }
    public void Draw(SpriteBatch batch)
    {
        Draw(new SpriteBatchUiCanvas(_ui, batch));
    }

    public void Draw(IUiCanvas canvas)
    {
        AuthChrome.Backdrop(canvas);
        AuthChrome.Heading(canvas, "FIRST STAR ONLINE");
        var panel = PanelBounds;
        var content = AuthChrome.Panel(canvas, _ui.Font, panel, "SIGN IN");
        DrawField(canvas, content, "EMAIL", _email, EmailBounds, !_passwordActive);
        DrawField(canvas, content, "PASSWORD", new string('*', _password.Length), PasswordBounds,
            _passwordActive);
        AuthChrome.Button(canvas, _ui.Font, SignInBounds,
            _session.SignOutNeedsRetry ? "Retry sign out" : "Sign in",
            _session.SignOutNeedsRetry ? CanRetrySignOut : CanSignIn, _mouse);
        canvas.Text((_remember && _session.CanRemember ? "[x]" : "[ ]") + " Remember me",
            RememberBounds.X, RememberBounds.Y + 4, _session.CanRemember ?
                AuthChrome.Ink : UiChrome.Muted, 1);
        canvas.Text(_session.VaultNotice ?? (_session.CanRemember ? "" :
            "Checking OS credential vault..."), RememberBounds.X,
            RememberBounds.Bottom + 8, UiChrome.Muted, 1);
        UiChrome.Hints(canvas, _ui.Font, new(panel.X + 20, RememberBounds.Bottom + 30,
            panel.Width - 40, 30), _session.SignOutNeedsRetry ? "ENTER retry sign out" :
            OperatingSystem.IsMacOS() ? "CLICK focus · TAB switch · CMD+V paste · ENTER sign in" :
            "CLICK focus · TAB switch · CTRL+V paste · ENTER sign in");
        // A sign-out in progress outranks the auth state. A failure with no AuthError text falls
        // back to a generic message.
        var (status, error) = _session.SigningOut ? ("Signing out...", false) :
            _session.Auth.State switch
            {
                AuthState.Authenticating => ("Signing in...", false),
                AuthState.AuthFailed => ("Error: " + (_session.Auth.AuthError ?? "login failed"), true),
                _ => ("", false),
            };
        // The panel ends at y 500, so the status line sits at y 528.
        AuthChrome.Status(canvas, status, panel.Bottom + 28, error);
    }

    /// <summary>
    /// Fixed layout: the panel is at 304,200 and sized 480x300. This puts email at 436,258
    /// (324x30), password 44 pixels lower at y 302, the button at 464,352 and remember-me at
    /// 324,394.
    /// </summary>
    private static Rectangle PanelBounds => new(304, 200, 480, 300);
    private static Rectangle EmailBounds =>
        new(PanelBounds.X + 132, PanelBounds.Y + 58, PanelBounds.Width - 156, 30);
    private static Rectangle PasswordBounds => new(EmailBounds.X, EmailBounds.Y + 44,
        EmailBounds.Width, EmailBounds.Height);
    private static Rectangle SignInBounds => new(PanelBounds.Center.X - 80, PanelBounds.Y + 152, 160, 36);
    private static Rectangle RememberBounds => new(PanelBounds.X + 20, PanelBounds.Y + 194,
        PanelBounds.Width - 40, 24);
    private bool CanRetrySignOut => !_session.SigningOut && _session.Auth.State != AuthState.Authenticating;
    /// <summary>
    /// Signing in needs an '@' in the email and a non-empty password. It is blocked while
    /// authenticating or while a refused sign-out awaits retry.
    /// </summary>
    private bool CanSignIn => _email.Contains('@') && _password.Length > 0 &&
        _session.Auth.State != AuthState.Authenticating && !_session.SignOutNeedsRetry;
    private ref string ActiveField() => ref _passwordActive ? ref _password : ref _email;

    private void DrawField(IUiCanvas canvas, Rectangle content, string label, string value,
        Rectangle bounds, bool active)
    {
        AuthChrome.FormRow(canvas, content, bounds.Y, label, active);
        TextField.Draw(canvas, _ui.Font, bounds, value, active, AuthChrome.Ink);
    }
}
