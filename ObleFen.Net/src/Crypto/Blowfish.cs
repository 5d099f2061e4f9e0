/*
 * Derives a key-dependent P-array and S-box state, then XORs data with a keystream. The keystream
 * comes from running the block function again and again on its own previous output, starting from
 * a zero pair. Because the keystream never depends on the data, applying Crypt twice with one key
 * restores the input, so Encrypt and Decrypt are the same call. Each call restarts from zero, so
 * every message gets the same leading keystream bytes.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace ObleFen.Net.Crypto;

/// <summary>Blowfish keystream obfuscation; encrypting and decrypting are the same operation.</summary>
public sealed class Blowfish
{
    /// <summary>
    /// True only for string keys beginning with AllPrefix (ordinal); the byte-array constructor
    /// always leaves it false.
    /// </summary>
    public bool IsAllEncrypted { get; }
    public Blowfish(string key)
        : this(PadKey(key), key.StartsWith(AllPrefix, StringComparison.Ordinal))
    { }

    public Blowfish(byte[] key) : this(key, false) { }

    public const string DefaultKey = "IPAddress resolution";
    public const string AllPrefix = "#All";
    private const int Rounds = 16;
    private readonly uint[] _p = new uint[18];
    private readonly uint[] _s = new uint[1024];

    /// <summary>
    /// Each instance copies the BlowfishBoxes tables, so SetKey rewrites private state only; an
    /// empty byte key fails at SetKey's first key[j] read.
    /// </summary>
    private Blowfish(byte[] key, bool allEncrypted)
    {
        IsAllEncrypted = allEncrypted;
        Array.Copy(BlowfishBoxes.P, _p, _p.Length);
        Array.Copy(BlowfishBoxes.S, _s, _s.Length);
        SetKey(key);
    }

    private static byte[] PadKey(string key)
    {
        // "abc" becomes "abcIPAddress resolution" (23 bytes), while keys of 20 or more chars pass
        // unchanged; Encoding.ASCII maps non-ASCII chars to '?'.
        if (key.Length < 20) key += DefaultKey;
        return Encoding.ASCII.GetBytes(key);
    }

    /// <summary>The client-wide default obfuscation key (DefaultKey constant).</summary>
    public static Blowfish Default() => new(DefaultKey);

    public byte[] Encrypt(byte[] input) => Crypt(input);
    public byte[] Decrypt(byte[] input) => Crypt(input);

    private byte[] Crypt(byte[] input)
    {
        var output = new byte[input.Length];
        uint ivH = 0, ivL = 0;
        Span<byte> iv = stackalloc byte[8];
        var index = 0;
        for (var i = 0; i < input.Length; i++)
        {
            if (index == 0)
            {
                // Produce the next 8-byte keystream block
                DoCrypto(ref ivH, ref ivL);
                WriteBigEndian(iv, ivH, ivL);
            }
            output[i] = (byte)(input[i] ^ iv[index]);
            // Wraps 0..7, so a 10-byte input uses one full block plus 2 bytes of a second.
            index = (index + 1) & 7;
        }
        return output;
    }

    private void SetKey(byte[] key)
    {
        var length = key.Length;
        // Only the first 72 bytes count; shorter keys repeat cyclically into the 18 words.
        if (length > 4 * 18) length = 4 * 18;
        var j = 0;
        for (var i = 0; i < 18; i++)
        {
            uint data = 0;
            for (var k = 0; k < 4; k++)
            {
                data = (data << 8) | key[j];
                j = (j + 1) % length;
            }
            _p[i] ^= data;
        }
        uint d0 = 0, d1 = 0;
        // The running pair is re-encrypted and written over _p, then _s, so later entries depend
        // on those already replaced.
        for (var i = 0; i < _p.Length; i += 2)
        {
            DoCrypto(ref d0, ref d1);
            _p[i] = d0;
            _p[i + 1] = d1;
        }
        for (var i = 0; i < _s.Length; i += 2)
        {
            DoCrypto(ref d0, ref d1);
            _s[i] = d0;
            _s[i + 1] = d1;
        }
    }

    private void DoCrypto(ref uint d0, ref uint d1)
    {
        var l = d0;
        var r = d1;
        l ^= _p[17];
        Feistel(ref r, l, _p[16]);
        Feistel(ref l, r, _p[15]);
        Feistel(ref r, l, _p[14]);
        Feistel(ref l, r, _p[13]);
        Feistel(ref r, l, _p[12]);
        Feistel(ref l, r, _p[11]);
        Feistel(ref r, l, _p[10]);
        Feistel(ref l, r, _p[9]);
        Feistel(ref r, l, _p[8]);
        Feistel(ref l, r, _p[7]);
        Feistel(ref r, l, _p[6]);
        Feistel(ref l, r, _p[5]);
        Feistel(ref r, l, _p[4]);
        Feistel(ref l, r, _p[3]);
        Feistel(ref r, l, _p[2]);
        Feistel(ref l, r, _p[1]);
        r ^= _p[0];
        d0 = r;
        d1 = l;
    }

    private void Feistel(ref uint ll, uint rr, uint p)
    {
        ll ^= p;
        // The four 256-entry boxes sit in _s at offsets 0, 256, 512 and 768, indexed by rr's bytes
        // from high to low; uint sums wrap modulo 2^32.
        ll ^= ((_s[(int)(rr >> 24)] + _s[256 + (int)((rr >> 16) & 0xff)]) ^ _s[512 + (int)((rr >> 8) & 0xff)]) + _s[768 + (int)(rr & 0xff)];
    }

    private static void WriteBigEndian(Span<byte> dst, uint a, uint b)
    {
        dst[0] = (byte)(a >> 24);
        dst[1] = (byte)(a >> 16);
        dst[2] = (byte)(a >> 8);
        dst[3] = (byte)a;
        dst[4] = (byte)(b >> 24);
        dst[5] = (byte)(b >> 16);
        dst[6] = (byte)(b >> 8);
        dst[7] = (byte)b;
    }
}
