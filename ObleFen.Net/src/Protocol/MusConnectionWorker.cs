using System.Net.Sockets;
using System.Threading.Channels;
using ObleFen.Net.Lingo;
using ObleFen.Net.Session;

namespace ObleFen.Net.Protocol;

/// <summary>Runs one connection: a read loop, a write loop draining the outgoing channel and a
/// heartbeat. The first EOF, socket error or heartbeat timeout is reported once through onFailure and
/// closes the connection; cancellation closes it without a report.</summary>
public static class MusConnectionWorker
{
    /// <summary>Subject of the heartbeat ping; the server answers it with ConnectionHeartbeat.ReplySubject.</summary>
    public const string PingSubject = "heartbeat";

    public static async Task RunAsync(MusConnection connection, ChannelReader<MusMessage> outgoing, string senderId,
        Action<MusMessage> onMessage, Action<string> onFailure, CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Closing the socket is what ends a Receive blocked in the read loop.
        using var closeOnStop = stop.Token.Register(connection.Dispose);
        var heartbeat = new ConnectionHeartbeat();
        var failed = 0;

        void Fail(string reason)
        {
            if (!cancellationToken.IsCancellationRequested && Interlocked.Exchange(ref failed, 1) == 0)
                onFailure(reason);
            stop.Cancel();
        }

        async Task Guard(Func<Task> loop)
        {
            try { await loop(); }
            catch (Exception ex) { Fail(DescribeFailure(ex)); }
        }

        var read = Guard(() => Task.Factory.StartNew(() =>
        {
            while (connection.Receive() is { } message)
            {
                if (message.Subject == ConnectionHeartbeat.ReplySubject) heartbeat.Reply();
                onMessage(message);
            }
            Fail("connection closed by server");
        }, TaskCreationOptions.LongRunning));

        var write = Guard(async () =>
        {
            await foreach (var message in outgoing.ReadAllAsync(stop.Token))
                connection.Send(message);
        });

        var ping = Guard(async () =>
        {
            using var timer = new PeriodicTimer(ConnectionHeartbeat.Interval);
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                if (heartbeat.TimedOut)
                {
                    Fail("server stopped responding");
                    return;
                }
                connection.Send(new MusMessage
                {
                    Subject = PingSubject,
                    SenderId = senderId,
                    Recipients = ["system.script"],
                    Content = new LString(""),
                });
            }
        });

        await Task.WhenAll(read, write, ping);
    }

    /// <summary>A short reason for the player.</summary>
    public static string DescribeFailure(Exception error) => error switch
    {
        TimeoutException => "server did not answer in time",
        EndOfStreamException => "connection closed by server",
        InvalidDataException => "unreadable data from server",
        ObjectDisposedException => "connection closed",
        _ when (error as SocketException ?? error.InnerException as SocketException) is { } socket => socket.SocketErrorCode switch
        {
            SocketError.ConnectionRefused => "server unreachable (connection refused)",
            SocketError.HostNotFound or SocketError.NoData => "server not found",
            SocketError.ConnectionReset or SocketError.ConnectionAborted or SocketError.Shutdown => "connection lost",
            var code => $"network error ({code})",
        },
        _ => error.Message,
    };
}
