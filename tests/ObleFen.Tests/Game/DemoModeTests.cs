/*
 * Runs the built game once for each demo mode, each in its own dotnet process. Environment
 * variables name the mode and the screenshot path, and a test checks that no process timed out,
 * exited non-zero, left no shot, or drew an image of one colour. Up to six run at once. Failures
 * go into a concurrent bag, so every failing mode is reported together with its standard error.
 * SingleColour decodes the PNG's pixels by hand to check for content.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace ObleFen.Tests.Game;

public sealed class DemoModeTests
{
    /// <summary>Every FENVOFEN_UI_DEMO name FenvofenGame.LoadContent offers; "uikit" falls through to the UI kit.</summary>
    private static readonly string[] Modes =
    [
        "party", "inventory", "character", "hirelingwindow", "skills", "dialogue-npc", "battle", "battle-large",
        "market", "vault", "guildvault", "shop", "craft", "craft-far", "mailbox", "mailbox-sent", "mailbox-read",
        "mailbox-compose", "advbook", "map", "hireling", "hireling-far", "hireling-observer", "hireling-retired",
        "quest", "quest-long", "quest-multi", "quest-empty", "turnin", "turnin-multi", "turnin-empty",
        "turnin-incomplete", "turnin-mail", "turnin-choice", "turnin-picked", "turnin-refused", "journal",
        "journal-long", "journal-confirm", "journal-ready", "journal-empty", "disconnected", "login", "charselect",
        "charselect-empty", "create", "uikit",
    ];

    [Fact]
    public async Task EveryDemoModeWritesAShotWithContent()
    {
        // Finds the game's output by replacing the test project's path segment in the test output
        // folder with the game project's. This assumes both are built with the same folder layout.
        var game = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "ObleFen.Tests"), "ObleFen.Game"), "ObleFen.Game.dll");
        var dir = Directory.CreateTempSubdirectory("fenvofen-demo-").FullName;
        var failures = new ConcurrentBag<string>();
        await Parallel.ForEachAsync(Modes, new ParallelOptions { MaxDegreeOfParallelism = 6 }, async (mode, _) =>
        {
            var shot = Path.Combine(dir, mode + ".png");
            var start = new ProcessStartInfo("dotnet", [game]) { RedirectStandardError = true };
            start.Environment["FENVOFEN_UI_DEMO"] = mode;
            start.Environment["FENVOFEN_UI_SHOT"] = shot;
            // Settings and the client log go to a folder of this run, not the user's.
            start.Environment["XDG_CONFIG_HOME"] = start.Environment["XDG_STATE_HOME"] = Path.Combine(dir, mode);
            using var process = Process.Start(start)!;
            // Standard error starts being read before the wait, so a full pipe cannot stall the
            // child. The text is awaited only when a failure is reported.
            var log = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // When the timeout fires, the wait is cancelled, the process is killed and the mode is
            // recorded. The return skips the exit-code check for that mode.
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { process.Kill(); failures.Add(mode + ": no exit within 60 s"); return; }
            if (process.ExitCode != 0 || !File.Exists(shot) || SingleColour(File.ReadAllBytes(shot)))
                failures.Add($"{mode}: exit {process.ExitCode}, shot {File.Exists(shot)}\n{await log}");
        });
        Assert.Empty(failures);
        // Reached only when no mode failed, since Assert.Empty throws first. On failure the shots
        // stay on disk.
        Directory.Delete(dir, true);
    }

    /// <summary>Decodes the 8-bit RGB(A) PNG that SaveAsPng writes and tells whether every pixel is the first one's colour.</summary>
    private static bool SingleColour(byte[] png)
    {
        // After the 8-byte PNG signature comes the IHDR chunk: 4 bytes of length and 4 of type,
        // then width at byte 16, height at 20 and colour type at 25. Colour type 6 is RGBA (4
        // bytes per pixel); any other value is read as RGB (3 bytes).
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        int bpp = png[25] == 6 ? 4 : 3, stride = width * bpp;
        using var data = new MemoryStream();
        // Each chunk is 4 bytes of length, 4 of type, its data and a 4-byte CRC, hence the step of
        // length + 12. The data of all IDAT chunks together forms one zlib stream.
        for (int at = 8, length; at < png.Length; at += length + 12)
        {
            length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            if (png.AsSpan(at + 4, 4).SequenceEqual("IDAT"u8)) data.Write(png, at + 8, length);
        }
        data.Position = 0;
        using var pixels = new ZLibStream(data, CompressionMode.Decompress);
        // previous starts as all zeros, which is how PNG treats the row above the first.
        byte[] previous = new byte[stride], row = new byte[stride], first = new byte[bpp];
        // Swapping the buffers after each row makes previous hold the row just decoded.
        for (int y = 0; y < height; y++, (previous, row) = (row, previous))
        {
            int filter = pixels.ReadByte();
            pixels.ReadExactly(row);
            for (int i = 0; i < stride; i++)
            {
                // a is the byte one pixel to the left, b the byte above, and c the byte
                // above-left. Bytes outside the image count as 0.
                int a = i >= bpp ? row[i - bpp] : 0, b = previous[i], c = i >= bpp ? previous[i - bpp] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                // The byte cast makes the addition wrap modulo 256, as PNG filters require. Filter
                // 0 adds nothing, and filter 4 is the Paeth choice computed on the line above.
                row[i] += (byte)(filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
                // The first pixel becomes the reference. i % bpp picks the channel: with RGBA,
                // byte 9 of a row is channel 1 of its third pixel. The first differing byte ends
                // the scan.
                if (y == 0 && i < bpp) first[i] = row[i];
                else if (row[i] != first[i % bpp]) return false;
            }
        }
        return true;
    }
}
