/*
 * Decrypts .awc audio data with a salted XXTEA unless the data already starts with a recognised
 * header. Plain decrypts a copy with the key from GameKeys and accepts the result only if it then
 * shows a header. Decrypt and Encrypt run their rounds over little-endian words that Words reads
 * and Store writes back.
 */
using System.Buffers.Binary;
using System.IO;

namespace Forge.Engine.Crypto;

/// <summary>
/// The XXTEA that guards <c>.awc</c> audio banks, with a salt mixed into the key.
/// </summary>
public static class AwcCipher
{
    public const uint Magic = 0x54414441;   // 'ADAT'

    // 2³² / φ
    private const uint Delta = 0x9E3779B9;
    /// <summary>
    /// Mx XORs this into every key word it picks, so a key alone reproduces standard XXTEA output
    /// only with this salt.
    /// </summary>
    private const uint Salt = 0x7B3A207F;

    /// <summary>Whether the data starts with a plain <c>.awc</c> header.</summary>
    public static bool IsPlain(ReadOnlySpan<byte> data) =>
        data.Length >= 4 &&
        BinaryPrimitives.ReadUInt32LittleEndian(data) is 0x41444154 or Magic;

    public static byte[] Plain(byte[] data, GameKeys keys)
    {
        if (IsPlain(data))
        {
            return data;
        }

        if (!keys.HasAwc)
        {
            throw new KeysMissingException("AWC");
        }

        if (data.Length % 4 != 0 || data.Length < 8)
        {
            throw new InvalidDataException("an encrypted .awc is whole words long");
        }

        // Works on a clone, so the caller's array keeps its bytes even when the header check below
        // throws.
        var plain = (byte[])data.Clone();
        Decrypt(plain, keys.AwcKey);
        if (!IsPlain(plain))
        {
            throw new InvalidDataException("the .awc does not decrypt with this key");
        }

        return plain;
    }

    private static uint Mx(uint sum, uint y, uint z, int p, uint e, uint[] k) =>
        ((z >> 5 ^ y << 2) + (y >> 3 ^ z << 4)) ^ ((sum ^ y) + (k[(p & 3) ^ (int)e] ^ z ^ Salt));

    public static void Decrypt(Span<byte> data, uint[] key)
    {
        var v = Words(data);
        int n = v.Length;
        // The round count shrinks with length: 2 words give 6 + 26 = 32 rounds, and 64 words give
        // 6 + 0 = 6.
        var rounds = (uint)(6 + 52 / n);
        // Starts from the sum that encryption ends with (rounds × Delta, wrapping modulo 2³²) and
        // steps it back by Delta after each round.
        var sum = rounds * Delta;
        var y = v[0];

        while (rounds-- > 0)
        {
            // Mx XORs these two bits with the low bits of p to pick one of four key words, so key
            // needs at least four entries.
            var e = (sum >> 2) & 3;
            // Walks from the last word down to the second, the reverse of encryption's order. Each
            // result becomes y for the next word.
            for (int p = n - 1; p > 0; p--)
            {
                uint z = v[p - 1];
                ref var u = ref v[p];
                y = u -= Mx(sum, y, z, p, e, key);
            }

            {
                uint z = v[n - 1];
                ref var u = ref v[0];
                y = u -= Mx(sum, y, z, 0, e, key);
            }

            sum -= Delta;
        }

        Store(v, data);
    }

    public static void Encrypt(Span<byte> data, uint[] key)
    {
        var v = Words(data);
        int n = v.Length;
        var rounds = (uint)(6 + 52 / n);
        uint sum = 0;
        var z = v[n - 1];

        while (rounds-- > 0)
        {
            sum += Delta;
            var e = (sum >> 2) & 3;
            for (int p = 0; p < n - 1; p++)
            {
                uint y = v[p + 1];
                ref var u = ref v[p];
                z = u += Mx(sum, y, z, p, e, key);
            }

            {
                uint y = v[0];
                ref var u = ref v[n - 1];
                z = u += Mx(sum, y, z, n - 1, e, key);
            }
        }

        Store(v, data);
    }

    private static uint[] Words(ReadOnlySpan<byte> data)
    {
        if (data.Length % 4 != 0 || data.Length < 8)
        {
            throw new ArgumentException("XXTEA needs two or more whole words", nameof(data));
        }

        var v = new uint[data.Length / 4];
        for (int i = 0; i < v.Length; i++)
        {
            v[i] = BinaryPrimitives.ReadUInt32LittleEndian(data[(i * 4)..]);
        }

        return v;
    }

    private static void Store(uint[] v, Span<byte> data)
    {
        for (int i = 0; i < v.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data[(i * 4)..], v[i]);
        }
    }
}
