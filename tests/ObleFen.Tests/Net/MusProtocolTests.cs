/*
 * Checks the MUS client's wire layer against fixed byte vectors. It covers frame encoding and
 * reading with and without the Blowfish cipher, Lingo value encoding and text rendering, and the
 * worker that runs a live connection. Encoding must reproduce each vector byte for byte, and
 * reading one back must recover the asserted fields. The socket tests pair a MusConnection with a
 * TcpClient accepted on a loopback listener. The test then acts as the server by reading and
 * writing frames on that raw stream.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using ObleFen.Net.Crypto;
using ObleFen.Net.Lingo;
using ObleFen.Net.Protocol;
using ObleFen.Net.Session;
using Xunit;

namespace ObleFen.Tests.Net;

public sealed class MusProtocolTests
{
    /// <summary>
    /// A logon request encoded with Blowfish.Default(). Reading it back with the same cipher must
    /// give the password tok123, so this one vector checks the cipher in both directions.
    /// </summary>
    private static readonly byte[] LogonFrame = Convert.FromHexString(
        "7200000000780000000000000000000000054c6f676f6e00000000044865726f" +
        "000000010000000653797374656d8cbd61ca1153a056f86cd8cb0c418e400693" +
        "2d6c4a1c2f5ac6a25257a1b320150a6bf302fc3a841e9879e0cd0336d0f55d22" +
        "949a7b3a66caef0b694f2b63f89fdcaa4e5ad22179e94702634c818cf0f9");
    /// <summary>
    /// A plain reply frame, used by the read tests and as the second frame behind the logon in the
    /// trickle test.
    /// </summary>
    private static readonly byte[] ReplyFrame = Convert.FromHexString(
        "7200000000340000000000000000000000054c6f676f6e000000000653797374" +
        "656d00000001000000044865726f000300000005666172696100");
    private static readonly byte[] LoadFrame = Convert.FromHexString(
        "72000000004600000000000000000000001375736572732f6c6f616443686172" +
        "616374657200000000044865726f000000010000000d73797374656d2e736372" +
        "697074000003000000015800");

    [Fact]
    public void FramesMatchTheProtocolVectors()
    {
        // Matching byte for byte pins the field order and the cipher output together, so a change
        // to either fails here.
        Assert.Equal(LogonFrame, MusFrame.Encode(LogonRequest.Build("Hero", "tok123", "faria"), Blowfish.Default()));
        // Without a cipher argument the content goes out unencrypted, and the frame must still
        // match its vector exactly.
        Assert.Equal(LoadFrame, MusFrame.Encode(new MusMessage
        {
            Subject = "users/loadCharacter", SenderId = "Hero", Recipients = ["system.script"], Content = new LString("X"),
        }));
        // Read returns null only at a clean end of stream, which cannot happen here because the
        // buffer holds one whole frame.
        var reply = MusFrame.Read(new MemoryStream(ReplyFrame))!;
        Assert.Equal(("Logon", 0, "System", "Hero", "faria"),
            (reply.Subject, reply.ErrorCode, reply.SenderId, Assert.Single(reply.Recipients), MusMessageText.Text(reply)));
    }

    [Fact]
    public void ReadWaitsForWholeFramesAndTellsEndFromBreakage()
    {
        // TrickleStream returns one byte per call, so Read must keep reading until a frame is
        // complete. With two frames back to back, Read must also stop at the frame boundary and
        // leave the second frame intact.
        var stream = new TrickleStream([.. LogonFrame, .. ReplyFrame]);
        var logon = MusFrame.Read(stream, Blowfish.Default())!;
        Assert.Equal("tok123", ((LString)((LPropList)logon.Content!).Get("password")!).Value);
        Assert.Equal("Logon", MusFrame.Read(stream)!.Subject);
        // With both frames consumed, the stream ends exactly on a frame boundary, and Read reports
        // that as null rather than throwing.
        Assert.Null(MusFrame.Read(stream));
        // A stream cut after 20 bytes ends mid-frame, which is breakage: EndOfStreamException, not
        // the null of a clean end.
        Assert.Throws<EndOfStreamException>(() => MusFrame.Read(new MemoryStream(ReplyFrame[..20])));
        // The three vectors share the same leading byte. Replacing it with 0x71 makes Read reject
        // the frame with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => MusFrame.Read(new MemoryStream([0x71, .. ReplyFrame[1..]])));
    }

    [Fact]
    public void BlowfishUsesTheStandardTables()
    {
        // BlowfishBoxes is looked up by name through reflection and its static P and S fields are
        // read. Renaming the type or a field makes this line throw before any assert runs.
        var boxes = typeof(Blowfish).Assembly.GetType("ObleFen.Net.Crypto.BlowfishBoxes")!;
        var words = new[] { "P", "S" }.SelectMany(name => (uint[])boxes.GetField(name)!.GetValue(null)!);
        // Each 32-bit word is split most significant byte first and P comes before S, so the hash
        // depends on both the table values and their order.
        var bytes = words.SelectMany(w => new[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w }).ToArray();
        Assert.Equal("b5643208907b11b20e499a42187dc921f9579d28dadfccbe69a5ce232a55952f", Convert.ToHexStringLower(SHA256.HashData(bytes)));
        // The two input halves are equal but the two 8-byte halves of the expected output differ,
        // so each block's output depends on the block before it.
        Assert.Equal("8cb761ca1150a054f86cd8cc612ef829", Convert.ToHexStringLower(Blowfish.Default().Encrypt(new byte[16])));
    }

    [Theory]
    [InlineData("0000", "")]
    [InlineData("0001ffffff85", "-123")]
    [InlineData("00020000000361626300", "abc")]
    [InlineData("000300000002c3a9", "é")]
    [InlineData("000500000001ff00", "<Picture FF>")]
    [InlineData("00063ff8000000000000", "1.5")]
    [InlineData("0007000000020001000000010003000000017800", "[1, \"x\"]")]
    [InlineData("00080001000000020006c004000000000000", "point(2, -2.5)")]
    [InlineData("0009000100000001000100000002000100000003000100000004", "rect(1, 2, 3, 4)")]
    [InlineData("000a000000010002000000016100000100000002", "[#a: 2]")]
    [InlineData("000a00000000", "[:]")]
    [InlineData("001200ff8000", "<Color 00FF8000>")]
    [InlineData("00130102030405060708", "<Date 0102030405060708>")]
    [InlineData("001400000002abcd", "<Media ABCD>")]
    [InlineData("00163f8000004000000040400000", "vector(1, 2, 3)")]
    [InlineData("00173f800000000000000000000000000000000000003f800000000000000000000000000000000000003f800000" +
        "000000000000000000000000000000003f800000", "transform(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1)")]
    public void LingoValuesRoundTripAndReadAsText(string hex, string text)
    {
        // Decode followed by Encode must give back the same lowercase hex, so each row checks both
        // directions of the codec.
        var value = LingoCodec.Decode(Convert.FromHexString(hex));
        Assert.Equal(hex, Convert.ToHexStringLower(LingoCodec.Encode(value)));
        // Text renders a message's content as the reader sees it: for example the proplist row
        // prints as "[#a: 2]" and the empty proplist as "[:]".
        Assert.Equal(text, MusMessageText.Text(new MusMessage { Content = value }));
    }

    [Fact]
    public async Task WorkerCarriesTrafficBothWaysAndReportsTheServerClosing()
    {
        var (connection, server) = Connect();
        using var _ = connection;
        var stream = server.GetStream();
        // The logon is sent before the worker starts. The server side reads it with the default
        // cipher to confirm that the logon content travels encrypted.
        connection.Send(LogonRequest.Build("Hero", "tok123"));
        var logon = MusFrame.Read(stream, Blowfish.Default())!;
        Assert.Equal("tok123", ((LString)((LPropList)logon.Content!).Get("password")!).Value);

        var outgoing = Channel.CreateUnbounded<MusMessage>();
        var received = new TaskCompletionSource<MusMessage>();
        var failures = new ConcurrentQueue<string>();
        // From here RunAsync owns the socket. Messages written to the channel go out, each
        // incoming frame goes to the first callback, and failures are passed as text to the
        // second.
        var worker = MusConnectionWorker.RunAsync(connection, outgoing, "Hero", m => received.TrySetResult(m), failures.Enqueue, CancellationToken.None);
        outgoing.Writer.TryWrite(new MusMessage { Subject = "chat/say", SenderId = "Hero", Recipients = ["system.script"], Content = new LString("hi") });
        // The server side reads this outgoing frame without a cipher, so messages sent through the
        // channel travel unencrypted.
        Assert.Equal("hi", MusMessageText.Text(MusFrame.Read(stream)!));
        stream.Write(MusFrame.Encode(new MusMessage { Subject = "zStats", SenderId = "System", Content = new LString("{}") }));
        // TrySetResult keeps only the first message. WaitAsync bounds the wait so that a lost
        // frame fails the test instead of hanging it.
        Assert.Equal("zStats", (await received.Task.WaitAsync(TimeSpan.FromSeconds(5))).Subject);

        // Disposing the server's TcpClient closes the socket. The worker must then end on its own
        // and report exactly one failure text.
        server.Dispose();
        await worker.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(["connection closed by server"], failures);
    }

    [Fact]
    public async Task WorkerReportsAServerThatNeverAnswersPings()
    {
        var (connection, server) = Connect();
        using var _ = connection;
        using var __ = server;
        var failures = new ConcurrentQueue<string>();
        // The server side never writes anything, so the worker's pings go unanswered.
        var worker = MusConnectionWorker.RunAsync(connection, Channel.CreateUnbounded<MusMessage>(), "Hero", _ => { }, failures.Enqueue, CancellationToken.None);
        // On a silent link, the first frame the worker sends carries PingSubject.
        Assert.Equal(MusConnectionWorker.PingSubject, MusFrame.Read(server.GetStream())!.Subject);
        // The 15-second bound leaves room for the worker to give up by itself and report a single
        // failure.
        await worker.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal(["server stopped responding"], failures);
    }

    private static (MusConnection Connection, TcpClient Server) Connect()
    {
        // Port 0 lets the system choose a free port. The listener only has to live until one
        // client is accepted, because the accepted TcpClient keeps its own socket.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The client connects first, and the pending connection waits in the listener's backlog
        // until AcceptTcpClient picks it up.
        var connection = MusConnection.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, Blowfish.Default(), 5000);
        return (connection, listener.AcceptTcpClient());
    }

    // Hands out one byte per read, like a slow socket.
    private sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        /// <summary>
        /// Only the Span overload is limited to a single byte per call. Math.Min keeps a read into
        /// an empty buffer at zero bytes.
        /// </summary>
        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(1, buffer.Length)]);
    }
}
