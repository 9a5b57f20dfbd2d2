using System;
using System.Buffers.Binary;

namespace Forge.Engine.Crypto;

/// <summary>
/// The <c>NG</c> cipher the game uses for its own files. A file is decrypted with one of the
/// game's keys, chosen from its name and its length, and the game's decrypt tables, which are
/// copied into one flat array per round and table.
/// </summary>
public sealed partial class NgCipher
{
    private readonly byte[][] keys;
    private readonly byte[] lut;

    private readonly uint[] tables;

    /// <summary>Throws rather than building a cipher that cannot decrypt, so an empty build fails loudly.</summary>
    public NgCipher(GameKeys k)
    {
        if (!k.HasNg) throw new KeysMissingException("NG");
        keys = k.NgKeys;
        lut = k.HashLut;

        // One flat array laid out as (round * 16 + table) * 256 + byte; for example, round 2 table
        // 3 starts at (2 * 16 + 3) * 256 = 8960.
        tables = new uint[GameKeys.NgRounds * 16 * 256];
        for (var port = 0; port < GameKeys.NgRounds; port++)
            for (var pos = 0; pos < 16; pos++)
                Array.Copy(k.NgDecryptTables[port][pos], 0, tables, (port * 16 + pos) * 256, 256);
    }

    /// <summary>Which of the game's one hundred and one keys encrypts a file, given its name and its length.</summary>
    public int KeyIndex(string name, uint length)
        => (int)((FileNameHash.Compute(name, lut) + length + 61u) % 101u);

    /// <summary>Decrypts <paramref name="data"/> in place with the key its name and length select.</summary>
    public void Decrypt(Span<byte> data, string name, uint length)
        => Decrypt(data, keys[KeyIndex(name, length)]);

    /// <summary>
    /// Runs every whole 16-byte block through the seventeen rounds; a trailing partial block is
    /// left as it is. The key holds one round key of four little-endian words per round.
    /// </summary>
    private void Decrypt(Span<byte> data, byte[] key)
    {
        Span<byte> block = stackalloc byte[16];
        for (var at = 0; at + 16 <= data.Length; at += 16)
        {
            var b = data.Slice(at, 16);
            for (var r = 0; r < GameKeys.NgRounds; r++)
            {
                b.CopyTo(block);
                var perm = r is 0 or 1 or 16 ? Straight : Shifted;
                for (var j = 0; j < 4; j++)
                {
                    var w = BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(r * 16 + 4 * j));
                    for (var i = 0; i < 4; i++)
                    {
                        var p = perm[4 * j + i];
                        w ^= tables[(r * 16 + p) * 256 + block[p]];
                    }
                    BinaryPrimitives.WriteUInt32LittleEndian(b[(4 * j)..], w);
                }
            }
        }
    }

    private static readonly int[] Straight = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
    private static readonly int[] Shifted = { 0, 7, 10, 13, 1, 4, 11, 14, 2, 5, 8, 15, 3, 6, 9, 12 };
}
