using System.Net.Sockets;
using ObleFen.Net.Crypto;

namespace ObleFen.Net.Protocol;

/// <summary>One MUS connection over TCP. Send may be called from any thread; one reader calls Receive.
/// No exchange precedes the Logon: the "challenge" of the connect sequence is the TCP connect itself.</summary>
public sealed class MusConnection : IDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly Blowfish _cipher;
    private readonly object _sendLock = new();
    private int _disposed;

    private MusConnection(TcpClient client, Blowfish cipher)
    {
        _client = client;
        _stream = client.GetStream();
        _cipher = cipher;
    }

    /// <summary>Blocking TCP connect; throws TimeoutException after timeoutMs, SocketException on refusal.</summary>
    public static MusConnection Connect(string host, int port, Blowfish cipher, int timeoutMs)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            client.ConnectAsync(host, port, timeout.Token).AsTask().GetAwaiter().GetResult();
            return new MusConnection(client, cipher);
        }
        catch (Exception ex)
        {
            client.Dispose();
            if (ex is OperationCanceledException) throw new TimeoutException($"no answer from {host}:{port} within {timeoutMs} ms");
            throw;
        }
    }

    /// <summary>Writes one frame; the content of a Logon goes out encrypted with the connection's cipher.</summary>
    public void Send(MusMessage message)
    {
        var frame = MusFrame.Encode(message, _cipher);
        lock (_sendLock) _stream.Write(frame);
    }

    /// <summary>The next message, or null when the server closed the connection.</summary>
    public MusMessage? Receive() => MusFrame.Read(_stream);

    /// <summary>Closes the socket, which also ends a Receive blocked on another thread.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _client.Dispose();
    }
}
