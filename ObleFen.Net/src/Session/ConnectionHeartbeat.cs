/*
 * Tracks the time since the last ping reply. Reply stamps the current timestamp, and TimedOut
 * becomes true once six seconds pass with no reply. Interlocked keeps each read and write of the
 * stamp atomic across threads.
 */
using System.Threading;

using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public sealed class ConnectionHeartbeat(TimeProvider? clock = null)
{
    /// Subject of the server's ping reply.
    public const string ReplySubject = "fs3hsohshd";
    public static TimeSpan Interval => TimeSpan.FromSeconds(2);
    public static TimeSpan Timeout => TimeSpan.FromSeconds(6);

    readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Counting starts at construction, so a new heartbeat is not timed out yet.
    /// </summary>
    long _lastReply = (clock ?? TimeProvider.System).GetTimestamp();

    public bool TimedOut => _clock.GetElapsedTime(Interlocked.Read(ref _lastReply)) >= Timeout;
    public void Reply() => Interlocked.Exchange(ref _lastReply, _clock.GetTimestamp());
}
