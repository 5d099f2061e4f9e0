/*
 * Builds one window feature per registration and fans service requests, scene and map departures
 * and inbound messages out to them in registration order. Opening a service stops at the first
 * feature that claims it, while leave notifications and message handling reach every feature.
 */
namespace ObleFen.Net.Session;

public sealed class ServerWindowFeatures
{
    /// <summary>
    /// Keyed by each feature's concrete runtime type, so Get&lt;T&gt; finds a feature only when T
    /// is exactly that type.
    /// </summary>
    private readonly Dictionary<Type, IServerWindowFeature> _byType = new();
    private readonly List<IServerWindowFeature> _features = new();

    public IReadOnlyList<IWindowFeatureRegistration> Registrations { get; }

    public ServerWindowFeatures(
        IReadOnlyList<IWindowFeatureRegistration> registrations,
        WindowFeatureContext context)
    {
        Registrations = registrations;
        foreach (var registration in registrations)
        {
            var feature = registration.CreateFeature(context);
            // Two registrations producing the same concrete type are rejected, which keeps the
            // type lookup unambiguous.
            if (!_byType.TryAdd(feature.GetType(), feature))
                throw new ArgumentException($"Window feature {feature.GetType().Name} is registered twice.", nameof(registrations));
            _features.Add(feature);
        }
    }

    public T Get<T>() where T : class, IServerWindowFeature
    {
        if (!_byType.TryGetValue(typeof(T), out var feature))
            throw new InvalidOperationException($"No registration for window feature {typeof(T).Name}.");
        return (T)feature;
    }

    // Returns true when some feature claims the service.
    public bool OpenService(string service, string address = "")
    {
        foreach (var feature in _features)
            if (feature.OpenService(service, address)) return true;
        return false;
    }

    // The first service some feature handles wins.
    public bool OpenService(IReadOnlyList<string> services)
    {
        // Each service in the list is tried with an empty address.
        foreach (var service in services)
            if (OpenService(service)) return true;
        return false;
    }

    public void LeaveScene()
    {
        foreach (var feature in _features)
            feature.LeaveScene();
    }

    public void LeaveMap()
    {
        foreach (var feature in _features)
            feature.LeaveMap();
    }

    // Collects the follow-on requests the features chain to an inbound message.
    public IReadOnlyList<OutgoingMessage> Handle(string subject, string content)
    {
        List<OutgoingMessage>? needed = null;
        // Every feature sees the message even after another has produced follow-ons, and the
        // results are concatenated in registration order.
        foreach (var feature in _features)
        {
            var followOn = feature.Handle(subject, content);
            if (followOn.Count == 0) continue;
            // The list is allocated only once some feature returns requests; otherwise a new empty
            // list is returned.
            needed ??= new List<OutgoingMessage>();
            needed.AddRange(followOn);
        }
        return needed ?? (IReadOnlyList<OutgoingMessage>)new List<OutgoingMessage>();
    }
}
