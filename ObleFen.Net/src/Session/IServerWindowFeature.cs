using System.Collections.Generic;

namespace ObleFen.Net.Session;

/// <summary>Focused server-window behaviour; WorldFlow remains the composition root.</summary>
public interface IServerWindowFeature
{
    IReadOnlyList<OutgoingMessage> Handle(string subject, string content);
    /// <summary>
    /// Defaults: a feature that opens no services returns false, and LeaveMap and LeaveScene do
    /// nothing.
    /// </summary>
    bool OpenService(string service, string address) => false;
    void LeaveMap() { }
    void LeaveScene() { }
}
