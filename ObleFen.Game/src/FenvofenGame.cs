/*
 * Renders every scene into a fixed 1088x768 render target, then draws that target integer-scaled
 * and centered in the window. LoadContent builds the sprite batch, atlas and UI context, then
 * picks the first scene from the FENVOFEN_UI_DEMO variable, falling back to the login scene. Each
 * Update reads keyboard and mouse, pumps the network session, applies scene transitions, and lets
 * the battle system menu take input first while a battle scene is active. Scenes hand over control
 * by returning a different object from NextScene. The session and UI context are shared by every
 * scene.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ObleFen.Game.Assets;
using ObleFen.Game.Scenes;
using ObleFen.Game.Ui;
using ObleFen.Net;

namespace ObleFen.Game;

public sealed class FenvofenGame : Microsoft.Xna.Framework.Game
{
    public const int LogicalWidth = 1088;
    public const int LogicalHeight = 768;

    private readonly GraphicsDeviceManager _graphics;
    private readonly NetSession _session;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ClientSettingsStore _settings;
    private RenderTarget2D _backbuffer = null!;
    private SpriteBatch _spriteBatch = null!;
    private UiContext _ui = null!;
    /// <summary>
    /// Replaced only through ActivateScene, which also closes the battle system menu.
    /// </summary>
    private IScene _scene = null!;
    private SystemMenuBattleHud _battleSystemMenu = null!;
    private KeyTracker _keys;
    private PointerTracker _pointer;
    /// <summary>
    /// Counts Draw calls only while a shot path is set; it decides which frame gets captured.
    /// </summary>
    private int _framesDrawn;
    /// <summary>
    /// A non-empty value makes the game save one rendered frame to this path and exit.
    /// </summary>
    private readonly string? _shotPath = Environment.GetEnvironmentVariable("FENVOFEN_UI_SHOT");

    public FenvofenGame(string host, int port, string authBaseUrl, ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
        _settings = ClientSettingsStore.Open(_loggerFactory.CreateLogger<ClientSettingsStore>());
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = LogicalWidth,
            PreferredBackBufferHeight = LogicalHeight,
        };
        // Resizing never changes the logical 1088x768 surface; it only moves and rescales the
        // letterbox rectangle.
        Window.AllowUserResizing = true;
        Window.Title = "FENVOFEN";
        IsMouseVisible = true;
        _session = new NetSession(host, port, authBaseUrl, null, null, loggerFactory.CreateLogger<NetSession>());
    }

    protected override void LoadContent()
    {
        _spriteBatch = new SpriteBatch(GraphicsDevice);
        _backbuffer = new RenderTarget2D(GraphicsDevice, LogicalWidth, LogicalHeight);
        var atlas = PakAtlas.Open(GraphicsDevice);
        atlas.WarmAll();
        _ui = new UiContext(UiTheme.Load(atlas), UiContext.CreatePixel(GraphicsDevice),
            atlas, _settings.Settings);
        var demo = Environment.GetEnvironmentVariable("FENVOFEN_UI_DEMO");
        // An empty variable is treated like an unset one, so the remembered email is restored only
        // when no demo is chosen.
        if (string.IsNullOrEmpty(demo))
            _session.InitializeRememberedLogin(_settings.Settings.LastEmail);
        // Arms are tried in order: null is matched first, and any mode PartyHudDemoScene accepts
        // wins over the literal cases below it. Unrecognised names fall through to UiKitDemoScene.
        IScene scene = demo switch
        {
            null => new LoginScene(_session, _ui, null),
            _ when PartyHudDemoScene.SupportsMode(demo) => new PartyHudDemoScene(_ui, demo),
            "dialogue-npc" => new DialogueDemoScene(_ui),
            "battle" => new BattleHudDemoScene(_ui),
            "battle-large" => new BattleLargeDemoScene(_ui),
            "market" or "vault" or "guildvault" or "shop" => new ServiceDemoScene(_ui, demo),
            "craft" => new CraftDemoScene(_ui, true),
            "craft-far" => new CraftDemoScene(_ui, false),
            "mailbox-sent" or "mailbox-read" or "mailbox" or "mailbox-compose" =>
                new MailboxDemoScene(_ui, demo),
            "advbook" => new AdventureBookDemoScene(_ui),
            "map" => new MapDemoScene(_ui),
            "hireling-far" or "hireling" or "hireling-observer" or "hireling-retired" =>
                new PersonalHirelingDemoScene(_ui, demo),
            "quest" or "quest-long" or "quest-multi" or "quest-empty" =>
                new QuestOfferDemoScene(_ui, demo),
            "turnin-multi" or "turnin-empty" or "turnin" or "turnin-incomplete" or "turnin-mail"
                or "turnin-choice" or "turnin-picked" or "turnin-refused" =>
                new QuestTurnInDemoScene(_ui, demo),
            "journal-long" or "journal" or "journal-confirm" or "journal-ready" or "journal-empty" =>
                new JournalDemoScene(_ui, demo),
            "disconnected" => new DisconnectedScene(_session, _ui, new MapDemoScene(_ui)),
            "login" => new LoginScene(_session, _ui, null),
            "charselect" => CharSelectDemo(empty: false),
            "charselect-empty" => CharSelectDemo(empty: true),
            "create" => CreateDemo(),
            "" => new LoginScene(_session, _ui, null),
            _ => new UiKitDemoScene(_ui),
        };
        // Must exist before ActivateScene, which calls Close on it.
        _battleSystemMenu = new SystemMenuBattleHud(_ui, _session);
        ActivateScene(scene);
        Window.TextInput += (_, e) =>
        {
            // While the battle menu captures input, typed characters are withheld from the scene.
            if (_scene is BattleScene && _battleSystemMenu.CapturingInput)
                return;
            _scene.OnTextInput(e.Character);
        };
    }

    /// <summary>
    /// Feeds the auth state a fake status-200 login reply with a demo token and either zero or one
    /// character, so the scene opens without a server.
    /// </summary>
    private CharacterSelectScene CharSelectDemo(bool empty)
    {
        _session.Auth.BeginLogin();
        _session.Auth.OnLoginResult(200, empty
            ? """{"token":"demo","characters":[]}"""
            : """{"token":"demo","characters":[{"name":"hero","body_model":"MaleGBod","head":"Head1","class":"Adventurer"}]}""");
        return new CharacterSelectScene(_session, _ui);
    }

    private CreateScene CreateDemo()
    {
        // Runs the same fake empty login as the character select demo, then BeginCreate.
        _session.Auth.BeginLogin();
        _session.Auth.OnLoginResult(200, """{"token":"demo","characters":[]}""");
        _session.Auth.BeginCreate();
        return new CreateScene(_session, _ui, null);
    }

    protected override void Update(GameTime gameTime)
    {
        _ui.Atlas?.UpdateTileAnimation(gameTime.TotalGameTime);
        _keys = _keys.Next(Keyboard.GetState());
        // Uses the same placement as Draw, so the pointer tracker can relate window mouse
        // positions to the scaled 1088x768 surface.
        var (dest, scale) = LetterboxPlacement();
        _pointer = _pointer.Next(Mouse.GetState(), dest, scale);
        // Escape quits only from the login scene; other scenes receive it as normal input.
        if (_keys.Pressed(Keys.Escape) && _scene is LoginScene)
            Exit();
        // Pumped before transitions so the disconnect state checked there is current.
        _session.Pump();
        ApplySceneTransitions();
        var menuHandled = _scene is BattleScene && _battleSystemMenu.Update(_keys, _pointer);
        // If the menu consumed this frame's input, the scene gets empty trackers so a keypress is
        // not acted on twice.
        _scene.Update(menuHandled ? default : _keys, menuHandled ? default : _pointer);
        if (_scene is DisconnectedScene { QuitRequested: true })
            Exit();
        base.Update(gameTime);
    }

    private void ActivateScene(IScene scene)
    {
        _scene = scene;
        _battleSystemMenu.Close();
        _loggerFactory.CreateLogger<FenvofenGame>().LogInformation("Scene changed to {Scene}", scene.GetType().Name);
    }

    private void ApplySceneTransitions()
    {
        // The overlay is raised only when the session blocks input, it isn't already showing, and
        // the player is in the world or a battle or a reconnect is underway. The current scene is
        // handed to it rather than disposed.
        var disconnectAuthorized = _session.Disconnect.BlocksInput
            && _scene is not DisconnectedScene
            && (_scene is WorldScene or BattleScene || _session.Disconnect.Reconnecting);

        if (disconnectAuthorized)
            ActivateScene(new DisconnectedScene(_session, _ui, _scene));

        // A scene returns itself to stay active; after a disconnect switch this asks the new
        // DisconnectedScene.
        var next = _scene.NextScene();
        if (!ReferenceEquals(next, _scene))
        {
            (_scene as IDisposable)?.Dispose();
            ActivateScene(next);
        }
    }

    /// The 1088x768 backbuffer integer-scaled and centered (aspect preserved).
    private (Rectangle Dest, int Scale) LetterboxPlacement()
    {
        var win = GraphicsDevice.PresentationParameters.Bounds;
        // Example: a 2200x1600 window gives min(2, 2) = 2, so dest is 2176x1536 at (12, 32). A
        // 1000x700 window gives 0, clamped to 1, so dest is 1088x768 at (-44, -34) and is cropped.
        var scale = Math.Max(1, Math.Min(win.Width / LogicalWidth, win.Height / LogicalHeight));
        var w = LogicalWidth * scale;
        var h = LogicalHeight * scale;
        return (new Rectangle((win.Width - w) / 2, (win.Height - h) / 2, w, h), scale);
    }

    protected override void Draw(GameTime gameTime)
    {
        GraphicsDevice.SetRenderTarget(_backbuffer);
        GraphicsDevice.Clear(Color.Black);

        // Point sampling keeps the pixels sharp when the surface is later scaled by a whole
        // factor.
        _spriteBatch.Begin(samplerState: SamplerState.PointClamp);
        _scene.Draw(_spriteBatch);
        // Drawn after the scene in the same batch, so the menu lies on top.
        if (_scene is BattleScene)
            _battleSystemMenu.Draw(new SpriteBatchUiCanvas(_ui, _spriteBatch));
        _spriteBatch.End();

        // FENVOFEN_UI_SHOT: capture the 1088x768 backbuffer to a PNG once it has
        // rendered a frame — for headless visual verification and UI demos.
        // Checked before resetting to the window target.
        if (_shotPath is { Length: > 0 })
        {
            // Post-increment: the first Draw sees 0 and continues; the second sees 1 and captures,
            // so exactly one full frame has already been drawn.
            if (_framesDrawn++ == 1)
            {
                // The render target is detached before its contents are read back.
                GraphicsDevice.SetRenderTarget(null);
                using (var f = File.Create(_shotPath))
                    _backbuffer.SaveAsPng(f, LogicalWidth, LogicalHeight);
                Console.Error.WriteLine($"[shot] wrote {Path.GetFullPath(_shotPath)}");
                Exit();
                // Skips presenting this frame, since the game is exiting.
                return;
            }
        }

        GraphicsDevice.SetRenderTarget(null);
        GraphicsDevice.Clear(Color.Black);
        var (dest, _) = LetterboxPlacement();
        _spriteBatch.Begin(samplerState: SamplerState.PointClamp);
        // The whole logical surface is stretched into the letterbox rectangle; the cleared black
        // fills the margins.
        _spriteBatch.Draw(_backbuffer, dest, Color.White);
        _spriteBatch.End();

        base.Draw(gameTime);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            (_scene as IDisposable)?.Dispose();
            _settings.Dispose();
            _ui?.Dispose();
            _session.Dispose();
        }
        base.Dispose(disposing);
    }
}
