/*
 * Builds a service screen named by mode. A flow for a fixed character is seeded with currency,
 * bank balance, guild bank and inventory payloads, and then the vault, guild vault, market or shop
 * data is loaded and its panel created. Only the field for the chosen mode is assigned and the
 * others stay null. Update, OnTextInput and Draw therefore forward, through null-conditional
 * calls, to whichever one exists. An unknown mode throws before any panel is made.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Scenes;

/// <summary>
/// Hosts the vault, guild vault, market or shop window filled from canned server payloads.
/// </summary>
public sealed class ServiceDemoScene : IScene
{
    public ServiceDemoScene(UiContext ui, string mode)
    {
        _ui = ui;
        _flow = new WorldFlow(
            ServerWindowCatalog.Registrations,
            "Rowan",
            "MaleGBod",
            "Head1",
            "^Good^",
            new MapSnapshot("town", "Riverwatch", "", [], []),
            112,
            192,
            "",
            "",
            "",
            "");
        // These shared payloads are handled first, so every mode opens over the same currency,
        // balance and inventory.
        _flow.Handle("zCurrency", "system.script", "{\"gold\":12345,\"cash\":320}");
        _flow.Handle("BalanceReturned", "system.script", "54321");
        _flow.Handle("zGuildBank", "system.script", "{\"guild\":\"Oak Guard\",\"gold\":1234567}");
        _flow.Handle("zInventory", "system.script", DemoFixtures.Read("service-inventory"));
        switch (mode)
        {
            case "vault":
            case "guildvault":
                // The vault and guild vault share one fixture and differ only in subject and
                // window class. Both are held in the VaultPanel field.
                _flow.Handle(mode == "vault" ? "zVault" : "zGuildVault", "system.script", DemoFixtures.Read("service-vault"));
                _vault = mode == "vault" ? new VaultWindow(ui, _flow) : new GuildVaultWindow(ui, _flow);
                _vault.Show();
                break;
            case "market":
                _flow.Handle("zMarket", "system.script", DemoFixtures.Read("service-market"));
                _market = new MarketWindow(ui, _flow);
                _market.Show();
                break;
            case "shop":
                // The shop is the only mode that first opens a service on the flow. It is built
                // with a null second argument and is not shown through Show, unlike the vault and
                // market windows.
                _flow.BuildOpenService(2, "vendor");
                _flow.Handle("zShop", "system.script", DemoFixtures.Read("service-shop"));
                _shop = new ShopPanel(ui, null);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown service demo.");
        }
    }

    private readonly UiContext _ui;
    private readonly WorldFlow _flow;
    private readonly VaultPanel? _vault;
    private readonly MarketWindow? _market;
    private readonly ShopPanel? _shop;

    public IScene NextScene() => this;

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        _vault?.HandleInput(pointer, keys, true);
        _market?.Update(pointer, keys, _flow);
        _shop?.Update(keys, pointer, _flow);
    }

    public void OnTextInput(char character)
    {
        // The shop gets no text input; only the vault and market receive typed characters.
        _vault?.OnTextInput(character);
        _market?.OnTextInput(character);
    }

    public void Draw(SpriteBatch batch)
    {
        Draw(new SpriteBatchUiCanvas(_ui, batch));
    }

    public void Draw(IUiCanvas canvas)
    {
        canvas.DrawNineSlice("ui.backdrop", new Rectangle(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);
        // The constructor sets exactly one of these three fields, so at most one draw call runs
        // and their order never matters.
        _vault?.Draw(canvas);
        _market?.Draw(canvas, _flow);
        _shop?.Draw(canvas, _flow);
    }
}
