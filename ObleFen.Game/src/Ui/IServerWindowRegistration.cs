using System.Collections.Generic;
using ObleFen.Net.Session;

namespace ObleFen.Game.Ui;

/// <summary>Registry-discovered server window feature. A bundle or
/// overlay ships one registration in its own project; the world scene appends its windows
/// without hard-coding the type, like
/// <see cref="Net.Session.IWindowFeatureRegistration"/>.</summary>
public interface IServerWindowRegistration : IWindowFeatureRegistration
{
    /// <summary>Build this server's windows bound to the registry-resolved contents; the
    /// canvas is a <see cref="SpriteBatchUiCanvas"/> built from <paramref name="ui"/>.</summary>
    IReadOnlyList<IServerWindow> CreateViews(UiContext ui, WorldFlow flow);
}
