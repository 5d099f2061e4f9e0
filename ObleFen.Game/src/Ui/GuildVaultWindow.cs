using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>Server-owned guild vault panel. It consumes only
/// VaultSessionState.Guild's publication/audit status and never synthesizes a
/// guild treasury, numeric account or access state locally.</summary>
public sealed class GuildVaultWindow : VaultPanel
{
    public GuildVaultWindow(UiContext ui, WorldFlow flow)
        : base(ui, flow.WindowFeatures.Get<VaultSessionState>().Guild, flow) => Position = new(184, 96);

    public override string Key => "guildvault";
}
