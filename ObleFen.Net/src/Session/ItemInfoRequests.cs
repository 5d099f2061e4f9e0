/*
 * Limits catalog lookups to one outstanding request per item name. Request first drops entries
 * whose details have arrived or that are at least two seconds old. It then returns a request
 * message only for a non-empty, unknown name that is not already pending, and records when that
 * request was sent.
 */
using System;
using System.Collections.Generic;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>Small per-item request debounce; immutable catalog cache remains in
/// WorldFlow, and no command methods are asynchronous.</summary>
public sealed class ItemInfoRequests(WorldFlow flow, TimeProvider? timeProvider = null)
{
    private WorldFlow flow = flow;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly Dictionary<string, long> _pending = new(StringComparer.Ordinal);

    public OutgoingMessage? Request(string name)
    {
        var now = _time.GetTimestamp();
        foreach (var (key, startedAt) in _pending)
        {
            if (flow.ItemInfoFor(key) is not null || _time.GetElapsedTime(startedAt, now) >= RetryDelay)
                _pending.Remove(key);
        }
        if (name.Length == 0 || flow.ItemInfoFor(name) is not null || _pending.ContainsKey(name)) return null;
        // The timestamp lets a lost reply be retried once RetryDelay has passed.
        _pending[name] = now;
        return WorldFlow.BuildItemInfoRequest(name);
    }
}
