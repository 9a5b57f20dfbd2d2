using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Forge.Engine.Crypto;
using Forge.Engine.Rpf;

namespace ForgeEngine.Tests;

/// One file for <see cref="Make.Rpf"/>: stored, deflated, an RSC7 resource, or encrypted.
public sealed record F(string Path, byte[] Data, bool Deflate = false, bool Resource = false, bool Encrypt = false);

/// Test data: random game keys with invertible NG tables, and a small RPF7 writer.
public static class Make
{
    /// <summary>
    /// Identity slot order: the tables built from one map go to four consecutive slots.
    /// </summary>
    public static readonly int[] Straight = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
    /// <summary>
    /// Scattered slot order: the tables from the first map land in slots 0, 7, 10 and 13, and so on
    /// in groups of four.
    /// </summary>
    public static readonly int[] Shifted = { 0, 7, 10, 13, 1, 4, 11, 14, 2, 5, 8, 15, 3, 6, 9, 12 };
    /// <summary>
    /// Flag words written at offsets 8 and 12 of every resource entry.
    /// </summary>
    public const uint Sys = 0x20000010, Gfx = 0x80000020;

    /// <summary>
    /// Seeded, so the same seed always gives the same bytes and a test can rebuild the expected
    /// data later.
    /// </summary>
    public static byte[] Bytes(int n, int seed = 7) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    public static string Temp()
    {
        // A fresh folder per call keeps tests from seeing each other's files.
        var d = Path.Combine(Path.GetTempPath(), "forge-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// Every table of a word is one slice of a random invertible affine map, so both
    /// directions of the NG cipher run.
    public static GameKeys Keys(int seed = 1)
    {
        var r = new Random(seed);
        var tables = new uint[GameKeys.NgRounds][][];
        for (var round = 0; round < GameKeys.NgRounds; round++)
        {
            tables[round] = new uint[16][];
            // Rounds 0, 1 and 16 use the straight order; every other round uses the scattered one.
            var perm = round is 0 or 1 or 16 ? Straight : Shifted;
            for (var j = 0; j < 4; j++)
            {
                // One full-rank 32x32 bit matrix per output word. XORing its four byte tables
                // gives m·x plus a constant, which can be inverted.
                var m = Invertible(r);
                for (var i = 0; i < 4; i++)
                {
                    var t = new uint[256];
                    // Each table gets its own random constant. The four constants XOR into the
                    // affine offset.
                    var c = (uint)r.NextInt64(1L << 32);
                    for (var b = 0; b < 256; b++)
                    {
                        var v = c;
                        // For example, byte 5 maps to c ^ m[8i] ^ m[8i+2].
                        for (var bit = 0; bit < 8; bit++) if ((b >> bit & 1) != 0) v ^= m[8 * i + bit];
                        t[b] = v;
                    }
                    tables[round][perm[4 * j + i]] = t;
                }
            }
        }
        byte[] B(int n) { var b = new byte[n]; r.NextBytes(b); return b; }
        return new GameKeys
        {
            Aes = B(32),
            NgKeys = Enumerable.Range(0, GameKeys.NgKeyCount).Select(_ => B(GameKeys.NgKeyLength)).ToArray(),
            NgDecryptTables = tables,
            HashLut = B(256),
            AwcKey = Enumerable.Range(0, 4).Select(_ => (uint)r.NextInt64(1L << 32)).ToArray(),
        };
    }

    /// <summary>
    /// Draws 32 random columns until they are linearly independent over GF(2). Gaussian elimination
    /// is keyed on each vector's highest set bit.
    /// </summary>
    static uint[] Invertible(Random r)
    {
        while (true)
        {
            var cols = Enumerable.Range(0, 32).Select(_ => (uint)r.NextInt64(1L << 32)).ToArray();
            var basis = new uint[32];
            var rank = 0;
            foreach (var c in cols)
                for (var x = c; x != 0;)
                {
                    // Index of the highest set bit of x.
                    var top = 31 - System.Numerics.BitOperations.LeadingZeroCount(x);
                    // A free slot means x adds a new pivot. Otherwise x is reduced, and reaching
                    // zero means it was dependent.
                    if (basis[top] == 0) { basis[top] = x; rank++; break; }
                    x ^= basis[top];
                }
            // Rank 32 makes the map a bijection on 32-bit words, so it can be decrypted.
            if (rank == 32) return cols;
        }
    }

    public static byte[] Deflate(byte[] data)
    {
        var m = new MemoryStream();
        // leaveOpen keeps m readable. Disposing the deflater flushes its last block before
        // ToArray.
        using (var d = new DeflateStream(m, CompressionLevel.Optimal, true)) d.Write(data);
        return m.ToArray();
    }

    /// An RPF7 archive holding the files, with folders made from their paths; the table, the
    /// names and encrypted files are encrypted as <paramref name="enc"/> says.
    public static byte[] Rpf(string name, RpfEncryption enc, GameKeys keys, params F[] files)
    {
        // Maps each folder path to the full paths of its direct children. The empty string is the
        // root.
        var kids = new Dictionary<string, List<string>> { [""] = [] };
        foreach (var f in files)
            for (var p = f.Path; ;)
            {
                // For example, "a/b/c" has parent "a/b", and a top-level name has parent "".
                var parent = p.Contains('/') ? p[..p.LastIndexOf('/')] : "";
                if (!kids.TryGetValue(parent, out var l)) kids[parent] = l = [];
                // Files that share folders would otherwise add the same folder twice.
                if (!l.Contains(p)) l.Add(p);
                if (parent == "") break;
                p = parent;
            }
        var order = new List<string> { "" };
        var first = new Dictionary<string, int>();
        // Breadth-first and growing as it runs. Each folder's children are appended contiguously
        // in ordinal order, and first records where they start.
        for (var i = 0; i < order.Count; i++)
            if (kids.TryGetValue(order[i], out var l)) { first[order[i]] = order.Count; order.AddRange(l.Order(StringComparer.Ordinal)); }

        var names = new MemoryStream();
        // The root is entry 0 with name offset 0, so this zero byte is its empty name.
        names.WriteByte(0);
        var nameAt = new int[order.Count];
        for (var i = 1; i < order.Count; i++)
        {
            nameAt[i] = (int)names.Length;
            // Only the last path segment is stored, UTF-8 and zero-terminated.
            names.Write(Encoding.UTF8.GetBytes(order[i][(order[i].LastIndexOf('/') + 1)..]));
            names.WriteByte(0);
        }
        while (names.Length % 16 != 0) names.WriteByte(0);
        var nameBytes = names.ToArray();

        // Throws if two files share a path.
        var byPath = files.ToDictionary(f => f.Path);
        var stored = new byte[order.Count][];
        var block = new long[order.Count];
        // Data starts after the 16-byte header, 16 bytes per entry and the names, rounded up to
        // 512. For example, 8 entries with 32 name bytes give 176, so data starts at 512.
        long cursor = Align(16 + order.Count * 16 + nameBytes.Length);
        for (var i = 1; i < order.Count; i++)
        {
            if (!byPath.TryGetValue(order[i], out var f)) continue;
            // Resources get 16 zero bytes in front of their data. The clone keeps in-place
            // encryption from touching the caller's array.
            stored[i] = f.Resource ? [.. new byte[16], .. f.Data] : f.Deflate ? Deflate(f.Data) : (byte[])f.Data.Clone();
            // Offsets are stored in 512-byte blocks.
            block[i] = cursor / 512;
            cursor += Align(stored[i].Length);
        }
        var total = cursor;

        var table = new byte[order.Count * 16];
        for (var i = 0; i < order.Count; i++)
        {
            var e = table.AsSpan(i * 16);
            if (kids.ContainsKey(order[i]))
            {
                // Folder entry: name offset, the 0x7fffff00 marker, the index of the first child
                // and the child count.
                W(e, 0, (uint)nameAt[i]); W(e, 4, 0x7fffff00);
                W(e, 8, (uint)first[order[i]]); W(e, 12, (uint)kids[order[i]].Count);
                continue;
            }
            var f = byPath[order[i]];
            var leaf = order[i][(order[i].LastIndexOf('/') + 1)..];
            var data = stored[i];
            // The size is 0 for stored files. It takes 24 bits: 0x012345 puts 0x2345 in the top
            // half of word 0 and 0x01 in the low byte of word 4.
            var size = f.Resource ? (uint)data.Length : f.Deflate ? (uint)data.Length : 0;
            W(e, 0, (uint)nameAt[i] | (size & 0xffff) << 16);
            // The top bit marks a resource. The block number sits in bits 8 to 31.
            W(e, 4, (f.Resource ? 0x80000000 : 0) | (uint)block[i] << 8 | (size >> 16 & 0xff));
            // Resources carry the flag words; other files carry their uncompressed length.
            W(e, 8, f.Resource ? Sys : (uint)f.Data.Length);
            W(e, 12, f.Resource ? Gfx : f.Encrypt ? 1u : 0u);
            if (f.Encrypt)
            {
                // A resource's 16-byte header stays plain. The NG length is the stored length for
                // resources and the original length for other files.
                var span = f.Resource ? data.AsSpan(16) : data;
                if (enc == RpfEncryption.Aes) AesCipher.Encrypt(span, keys.Aes!);
                else new NgEncryptor(keys).Encrypt(span, leaf, f.Resource ? (uint)data.Length : (uint)f.Data.Length);
            }
        }
        if (enc == RpfEncryption.Aes) { AesCipher.Encrypt(table, keys.Aes!); AesCipher.Encrypt(nameBytes, keys.Aes!); }
        if (enc == RpfEncryption.Ng)
        {
            var ng = new NgEncryptor(keys);
            // NG is keyed by the archive name and total length, so a reader must use both. The
            // same bytes opened under another name fail.
            ng.Encrypt(table, name, (uint)total);
            ng.Encrypt(nameBytes, name, (uint)total);
        }

        var rpf = new byte[total];
        // Header: magic, entry count, name block length, encryption tag.
        W(rpf, 0, RpfArchive.Magic); W(rpf, 4, (uint)order.Count); W(rpf, 8, (uint)nameBytes.Length); W(rpf, 12, (uint)enc);
        table.CopyTo(rpf, 16);
        nameBytes.CopyTo(rpf, 16 + table.Length);
        // Folders have no stored data and are skipped.
        for (var i = 1; i < order.Count; i++) stored[i]?.CopyTo(rpf, block[i] * 512);
        return rpf;
    }

    /// <summary>
    /// For example, Align(513) is 1024 and Align(0) is 0.
    /// </summary>
    static long Align(long n) => (n + 511) / 512 * 512;
    static void W(Span<byte> b, int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b[at..], v);
}
