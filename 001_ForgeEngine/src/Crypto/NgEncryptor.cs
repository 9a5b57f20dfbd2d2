using System;
using System.Buffers.Binary;

namespace Forge.Engine.Crypto;

/// <summary>
/// Encrypts with the same <see cref="NgCipher.KeyIndex">key</see> as <see cref="NgCipher"/>,
/// inverting each round's table lookups, so that <see cref="NgCipher"/> decrypts what this writes.
/// </summary>
public sealed partial class NgEncryptor
{
    private readonly byte[][] keys;
    private readonly byte[] lut;
    private readonly uint[][][] tables;
    private readonly Affine[,] affine = new Affine[GameKeys.NgRounds, 4];
    private readonly PairIndex[,] pairs = new PairIndex[GameKeys.NgRounds, 4];
    private readonly object gate = new();

    /// <summary>Throws rather than building an encryptor that cannot encrypt.</summary>
    public NgEncryptor(GameKeys k)
    {
        if (!k.HasNg) throw new KeysMissingException("NG");
        keys = k.NgKeys;
        lut = k.HashLut;
        // The tables are kept by reference, not copied, so later changes to the GameKeys arrays
        // show up here.
        tables = k.NgDecryptTables;
    }

    /// <summary>Rounds 0, 1 and 16 are the ones that use <see cref="Straight"/>.</summary>
    private static bool IsStraight(int round) => round is 0 or 1 or 16;

    /// <summary>Which of the game's one hundred and one keys encrypts a file, given its name and its length.</summary>
    public int KeyIndex(string name, uint length)
        => (int)((FileNameHash.Compute(name, lut) + length + 61u) % 101u);

    /// <summary>Encrypts <paramref name="data"/> in place with the key its name and length select.</summary>
    public void Encrypt(Span<byte> data, string name, uint length)
        => Encrypt(data, keys[KeyIndex(name, length)]);

    /// <summary>
    /// Undoes <see cref="NgCipher"/>'s rounds from the last to the first on every whole 16-byte
    /// block; a trailing partial block is left as it is.
    /// </summary>
    private void Encrypt(Span<byte> data, byte[] key)
    {
        Span<byte> block = stackalloc byte[16];
        for (var at = 0; at + 16 <= data.Length; at += 16)
        {
            var b = data.Slice(at, 16);
            for (var r = GameKeys.NgRounds - 1; r >= 0; r--)
            {
                var perm = IsStraight(r) ? Straight : Shifted;
                for (var j = 0; j < 4; j++)
                {
                    var y = BinaryPrimitives.ReadUInt32LittleEndian(b[(4 * j)..])
                        ^ BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(r * 16 + 4 * j));
                    var x = IsStraight(r) ? AffineOf(r, j).Invert(y) : PairsOf(r, j).Invert(y);
                    for (var i = 0; i < 4; i++) block[perm[4 * j + i]] = (byte)(x >> (8 * i));
                }
                block.CopyTo(b);
            }
        }
    }

    private Affine AffineOf(int r, int j) { lock (gate) return affine[r, j] ??= new Affine(tables[r], 4 * j); }

    private PairIndex PairsOf(int r, int j) { lock (gate) return pairs[r, j] ??= new PairIndex(tables[r], Shifted[(4 * j)..(4 * j + 4)]); }

    private static readonly int[] Straight = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
    private static readonly int[] Shifted = { 0, 7, 10, 13, 1, 4, 11, 14, 2, 5, 8, 15, 3, 6, 9, 12 };

    /// <summary>
    /// Inverts one round's <i>y = T0[b0] ⊕ T1[b1] ⊕ T2[b2] ⊕ T3[b3]</i> over a four-byte word
    /// by search. Every <c>T0[b0]⊕T1[b1]</c> is stored in an open-addressed table with its
    /// <c>(b0,b1)</c>; inverting tries each <c>(b2,b3)</c> and looks up
    /// <i>y ⊕ T2[b2] ⊕ T3[b3]</i> there.
    /// </summary>
    private sealed class PairIndex
    {
        /// <summary>
        /// 2^17 slots for the 65536 (a, b) pairs keep the table half full, so probe runs stay short
        /// and always end at an empty slot.
        /// </summary>
        private const int Slots = 1 << 17;

        private readonly uint[] t0, t1, t2, t3;
        private readonly uint[] slotKey = new uint[Slots];
        private readonly int[] slotValue = new int[Slots];

        public PairIndex(uint[][] round, int[] positions)
        {
            t0 = round[positions[0]];
            t1 = round[positions[1]];
            t2 = round[positions[2]];
            t3 = round[positions[3]];

            for (var a = 0; a < 256; a++)
                for (var b = 0; b < 256; b++)
                {
                    var key = t0[a] ^ t1[b];
                    var i = Slot(key);
                    while (slotValue[i] != 0) i = (i + 1) & (Slots - 1); // bit 16 of a stored value marks its slot as taken
                    slotKey[i] = key;
                    slotValue[i] = (1 << 16) | a | (b << 8);
                }
        }

        /// <summary>
        /// The multiply-shift keeps the top 17 bits of the product, so the slot is always in
        /// 0..131071.
        /// </summary>
        private static int Slot(uint k) => (int)(k * 0x9E3779B1u >> 15);

        /// <summary>Returns the four-byte word <paramref name="y"/> is the <see cref="PairIndex">round's</see> image of.</summary>
        /// <exception cref="InvalidOperationException"><paramref name="y"/> has no preimage.</exception>
        public uint Invert(uint y)
        {
            // In the worst case this tries all 65536 (c, d) pairs. If several inputs share an
            // image, the first match found is returned.
            for (var c = 0; c < 256; c++)
            {
                var r23 = y ^ t2[c];
                for (var d = 0; d < 256; d++)
                {
                    var target = r23 ^ t3[d];
                    for (var i = Slot(target); slotValue[i] != 0; i = (i + 1) & (Slots - 1))
                    {
                        if (slotKey[i] != target) continue;
                        var ab = slotValue[i];
                        // Byte order of the result: b0 is the low byte and b3 the high byte,
                        // matching the table order given by positions.
                        return (uint)((ab & 0xFF) | (((ab >> 8) & 0xFF) << 8) | (c << 16) | (d << 24));
                    }
                }
            }

            throw new InvalidOperationException("an NG table round has no input for this word");
        }
    }

    /// <summary>
    /// Four consecutive tables of a round, taken as an affine map of the four-byte word: a
    /// constant (the image of zero) and one column per input bit (the image of that bit alone,
    /// less the constant). The column matrix is inverted once, and the inverse is kept as one
    /// lookup table per byte.
    /// </summary>
    private sealed class Affine
    {
        private readonly uint c;
        private readonly uint[][] inverse;

        public Affine(uint[][] round, int first)
        {
            this.inverse = new uint[4][];

            // The image of zero is the constant; each column is one bit's image with the constant
            // XORed away. This holds only if the tables really form an affine map.
            c = Pv(0);
            var cols = new uint[32];
            for (var b = 0; b < 32; b++) cols[b] = Pv(1u << b) ^ c;

            var inv = InvertColumns(cols);

            // Inversion distributes over the XOR the bits are summed with, so byte j is the
            // XOR of one lookup per bit rather than a search at decrypt time.
            for (var j = 0; j < 4; j++)
            {
                inverse[j] = new uint[256];
                for (var s = 0; s < 256; s++)
                {
                    uint v = 0;
                    for (var b = 0; b < 8; b++)
                        if (((s >> b) & 1) != 0) v ^= inv[j * 8 + b];
                    inverse[j][s] = v;
                }
            }

            uint Pv(uint x)
            {
                uint z = 0;
                // Byte i of x indexes table first + i, so the low byte goes to the first table.
                for (var i = 0; i < 4; i++) z ^= round[first + i][(byte)(x >> (8 * i))];
                return z;
            }
        }

        /// <summary>The four bytes whose image is <paramref name="y"/>.</summary>
        public uint Invert(uint y)
        {
            y ^= c;
            // inverse[j] is indexed by byte j of y after the constant is removed.
            return inverse[0][(byte)y] ^ inverse[1][(byte)(y >> 8)] ^ inverse[2][(byte)(y >> 16)] ^ inverse[3][y >> 24];
        }

        /// <summary>Inverts the 32×32 bit matrix given by its columns, and returns the inverse's columns.</summary>
        private static uint[] InvertColumns(uint[] cols)
        {
            // Row r: the matrix row in the low word, the identity row in the high, side by side,
            // reduced by Gauss-Jordan elimination over GF(2).
            var m = new ulong[32];
            for (var r = 0; r < 32; r++)
            {
                ulong lo = 0;
                for (var b = 0; b < 32; b++)
                    if (((cols[b] >> r) & 1) != 0) lo |= 1UL << b;
                // The identity bit r sits in the high half, so the elimination that reduces the
                // low half to identity leaves the inverse in the high half.
                m[r] = lo | ((ulong)1 << (32 + r));
            }

            for (var p = 0; p < 32; p++)
            {
                var src = -1;
                for (var r = p; r < 32; r++)
                    if (((m[r] >> p) & 1) != 0) { src = r; break; }
                // A missing pivot means the matrix is singular; the round cannot be inverted this
                // way, so this throws rather than building a wrong table.
                if (src < 0) throw new InvalidOperationException("an NG table round is not invertible");
                (m[p], m[src]) = (m[src], m[p]);
                for (var r = 0; r < 32; r++)
                    if (r != p && ((m[r] >> p) & 1) != 0) m[r] ^= m[p];
            }

            var inv = new uint[32];
            for (var r = 0; r < 32; r++)
                for (var b = 0; b < 32; ++b)
                    if (((m[r] >> (32 + b)) & 1) != 0) inv[b] |= (uint)1 << r;
            return inv;
        }
    }
}
