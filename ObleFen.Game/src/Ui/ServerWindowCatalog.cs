/*
 * Declares which window features have server-driven windows and builds those windows. Each
 * registration pairs a factory for the feature object with a factory for the windows over it.
 * Create walks the flow's feature registrations in order and collects the windows from each one
 * that presents windows. The windows fetch their feature from the flow.
 */
using ObleFen.Net.Session;

namespace ObleFen.Game.Ui;

/// <summary>
/// With the defaults there is no message to send and no request to close the inventory.
/// </summary>
public readonly record struct ServerWindowUpdate(OutgoingMessage? Intent = null, bool CloseInventory = false);

public static class ServerWindowCatalog
{
    /// <summary>
    /// Windows such as QuestTurnInWindow look up their feature in the constructor, so the flow's
    /// features must exist before this runs.
    /// </summary>
    public static IServerWindow[] Create(UiContext ui, WorldFlow flow)
    {
        var views = new List<IServerWindow>();
        foreach (IWindowFeatureRegistration registration in flow.WindowFeatures.Registrations)
        {
            // Registrations that present no windows are skipped.
            if (registration is IServerWindowRegistration presented)
            {
                views.AddRange(presented.CreateViews(ui, flow));
            }
        }
        return views.ToArray();
    }

    /// <summary>
    /// Some feature factories use the context and others ignore it. The quest turn-in and vault
    /// entries each produce two windows, which share their one feature.
    /// </summary>
    public static IReadOnlyList<IServerWindowRegistration> Registrations { get; } =
    [
        new ServerWindowRegistration<EnhancementFeature>(
            _ => new(), (ui, flow) => [new EnhancementWindow(ui, flow)]),
        new ServerWindowRegistration<MarketFeature>(
            context => new(context), (ui, flow) => [new MarketWindow(ui, flow)]),
        new ServerWindowRegistration<QuestOfferFeature>(
            _ => new(), (ui, flow) => [new QuestOfferWindow(ui, flow)]),
        new ServerWindowRegistration<QuestTurnInFeature>(
            _ => new(),
            (ui, flow) => [new QuestTurnInWindow(ui, flow), new QuestTurnInNoticeWindow(ui, flow)]),
        new ServerWindowRegistration<VaultSessionState>(
            context => context.CreateVaults(),
            (ui, flow) => [new VaultWindow(ui, flow), new GuildVaultWindow(ui, flow)])
    ];
}

/// <summary>
/// Adds window creation to a feature registration. The feature must be a reference type that
/// implements IServerWindowFeature.
/// </summary>
public sealed class ServerWindowRegistration<TFeature>(
    Func<WindowFeatureContext, TFeature> createFeature,
    Func<UiContext, WorldFlow, IReadOnlyList<IServerWindow>> createViews)
    : WindowFeatureRegistration<TFeature>(createFeature), IServerWindowRegistration
    where TFeature : class, IServerWindowFeature
{
    public IReadOnlyList<IServerWindow> CreateViews(UiContext ui, WorldFlow flow) => createViews(ui, flow);
}
