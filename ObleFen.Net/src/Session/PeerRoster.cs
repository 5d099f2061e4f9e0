using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>The other players this client knows about, folded from the add/move/remove
/// broadcasts of the step protocol. It holds no connection: the host reconnect
/// path uses it without one. Server positions arrive as <see cref="MoveStep"/>s and queue
/// onto the peer for the animator to play one per tick.</summary>
public sealed class PeerRoster(string self)
{
    /// <summary>
    /// At most one peer per name, matched ordinally. Updates replace the record at its index.
    /// </summary>
    readonly List<WorldPeer> _peers = [];

    public IReadOnlyList<WorldPeer> Peers => _peers;

    public int Count => _peers.Count;

    /// <summary>Seed from Welcome: the players already in the world.</summary>
    public void Seed(MapSnapshot map)
    {
        // The client's own name is skipped, and every seeded peer faces south.
        foreach (var pl in map.Players)
            if (pl.Name != self) Upsert(pl.Name, AvatarWire.BuildAvatar(pl.Body, pl.X, pl.Y, pl.Head, 'S'));
    }

    /// <summary>A new map: starting state; the server settles them by step broadcast.</summary>
    public void Reset(MapSnapshot map)
    {
        // Clearing first keeps players from the old map out of the new one.
        _peers.Clear();
        Seed(map);
    }

    /// <summary>Add or refresh a peer from an avatar payload.</summary>
    public void Upsert(string name, string content)
    {
        var av = AvatarWire.ParseAvatar(content);
        // An unparsable payload leaves the roster unchanged.
        if (av is not { } a) return;
        var incoming = new WorldPeer(name, a.Body, a.Head, a.X, a.Y, a.Dir);
        // A peer not yet known takes the avatar's tile and direction as given.
        var idx = _peers.FindIndex(p => p.Name == name);
        if (idx >= 0)
        {
            // A re-broadcast must not snap a peer mid-stride onto a position the animator
            // has not reached: a stepping peer keeps its tile and direction and
            // takes only the outfit.
            var p = _peers[idx];
            _peers[idx] = p with
            {
                Body = a.Body, Head = a.Head,
                X = p.HasAppliedStep ? p.X : a.X, Y = p.HasAppliedStep ? p.Y : a.Y,
                Dir = p.HasAppliedStep ? p.Dir : a.Dir,
            };
        }
        else _peers.Add(incoming);
    }

    /// <summary>
    /// Removing an unknown name does nothing.
    /// </summary>
    public void Remove(string name) => _peers.RemoveAll(p => p.Name == name);

    public void ApplyStep(MoveStep? step)
    {
        // Steps for this client's own name are ignored, because only other players are tracked
        // here.
        if (step is null || step.Name == self) return;
        var idx = _peers.FindIndex(p => p.Name == step.Name);
        WorldPeer target;
        if (idx >= 0)
        {
            // A backward step keeps facing: travel moves the sprite one tile, not
            // its heading, so the old direction is the right fallback.
            target = _peers[idx] with
            {
                X = step.NewX, Y = step.NewY,
                HasAppliedStep = true,
            };
            // The record replaces the old one before the step is queued, so the step lands on the
            // peer in the list.
            _peers[idx] = target;
        }
        else
        {
            // A step for a peer we never saw: accept the tile and face south;
            // the avatar that introduces them follows and completes the outfit.
            target = new WorldPeer(step.Name, "", "", step.NewX, step.NewY, 'S')
            {
                HasAppliedStep = true,
            };
            _peers.Add(target);
        }
        // The tile is already the step's destination, while the queued step is what the animator
        // plays, one per tick.
        target.PendingSteps.Enqueue(step);
    }
}
