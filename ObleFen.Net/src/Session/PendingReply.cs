using System;

namespace ObleFen.Net.Session;

/// <summary>The legacy singleton's lifecycle shared by the status surface and the five
/// live-reply windows. There is no request identity: Begin-then-block restores the
/// single-reply contract, so a physical failure completes the pending reply rather than
/// splitting state between a caller future and that global contract.</summary>
public sealed class PendingReply
{
    /// <summary>The page that asked, while its reply is out; null when none is pending.</summary>
    public string? Key { get; private set; }

    /// <summary>
    /// No key means no reply is outstanding.
    /// </summary>
    public bool Pending => Key is not null;

    /// <returns>False when a request is already pending.</returns>
    public bool TryBegin(string key)
    {
        // A second TryBegin is refused even with the same key. Requests are never queued.
        if (Pending) return false;
        // The key is later compared ordinally by Matches, so case matters.
        Key = key;
        return true;
    }

    /// <returns>True when <paramref name="key"/> is the page whose reply is pending.</returns>
    public bool Matches(string key) => Pending && string.Equals(Key, key, StringComparison.Ordinal);

    /// <summary>Release the singleton. Request futures remain server-owned and independently
    /// settled; this only unblocks the BEGIN-then-block caller.</summary>
    public void Complete() => Key = null;
}
