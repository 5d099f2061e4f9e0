/*
 * Hides players named in the latest battle-presence snapshot for the current map from the world
 * peer list and exposes that snapshot's battle markers.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>Tracks server battle presence playing while a world fight is finishing naturally.</summary>
public sealed class BattlePresence
{
    private readonly List<WorldPeer> _visible = new();
    private readonly HashSet<string> _hidden = new(StringComparer.Ordinal);

    public bool IsHidden(string name) => _hidden.Contains(name);
    public IReadOnlyList<WorldPeer> Peers => _visible;
    public IReadOnlyList<WorldBattleMarker> Markers { get; private set; } = Array.Empty<WorldBattleMarker>();

    /// <summary>
    /// Peers is rebuilt only here, using the hidden set as it stands now, so Apply or Clear change
    /// visibility only after the next call.
    /// </summary>
    public void RefreshPeers(IReadOnlyList<WorldPeer> peers)
    {
        _visible.Clear();
        foreach (var peer in peers)
        {
            if (!IsHidden(peer.Name))
            {
                _visible.Add(peer);
            }
        }
    }

    public void Apply(string map, string content)
    {
        var snapshot = BattlePresenceSnapshot.Parse(content);
        // A snapshot that fails to parse or belongs to another map leaves hidden players and
        // markers unchanged.
        if (snapshot is null || snapshot.Map != map)
        {
            return;
        }
        _hidden.Clear();
        _hidden.UnionWith(snapshot.Players);
        Markers = snapshot.Markers;
    }

    public void Clear()
    {
        _hidden.Clear();
        Markers = Array.Empty<WorldBattleMarker>();
    }
}
