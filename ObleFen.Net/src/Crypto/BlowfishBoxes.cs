using System.Numerics;

namespace ObleFen.Net.Crypto;

/// <summary>The standard Blowfish initial tables: P (18 words) followed by S1‖S2‖S3‖S4 (1024 words)
/// are the first 1042 32-bit words of the fractional hex digits of π, computed here once.</summary>
internal static class BlowfishBoxes
{
    private static readonly uint[] Words = PiWords(18 + 1024);
    public static readonly uint[] P = Words[..18];
    public static readonly uint[] S = Words[18..];

    private static uint[] PiWords(int count)
    {
        // Machin: π = 16·atan(1/5) − 4·atan(1/239), in fixed point with 64 guard bits.
        var bits = count * 32 + 64;
        var one = BigInteger.One << bits;
        var fraction = (16 * ArcTanInverse(5, one) - 4 * ArcTanInverse(239, one) - 3 * one) >> 64;
        var words = new uint[count];
        for (var i = 0; i < count; i++)
            words[i] = (uint)((fraction >> (32 * (count - 1 - i))) & uint.MaxValue);
        return words;
    }

    private static BigInteger ArcTanInverse(int x, BigInteger one)
    {
        BigInteger sum = 0, term = one / x;
        for (var n = 1; !term.IsZero; n += 2, term /= -x * x)
            sum += term / n;
        return sum;
    }
}
