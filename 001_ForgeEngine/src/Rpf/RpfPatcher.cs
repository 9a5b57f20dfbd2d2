using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Forge.Engine.Crypto;

namespace Forge.Engine.Rpf;

/// <summary>
/// Writes a *copy* of an archive with named files replaced, leaving the source untouched.
///
/// A replacement that fits the entry's existing blocks is written over them; one that does not is appended at
/// the end with the table repointed, so the rest of the file is never moved. A replaced file is always stored
/// uncompressed and unencrypted.
/// </summary>
public static class RpfPatcher
{
    const int Block = 512;
    const uint DirIdent = 0x7fffff00;

    /// <summary>
    /// <paramref name="files"/> maps each archive path to its new bytes; the archive is written to
    /// <paramref name="outputPath"/>, which must differ from the source.
    /// </summary>
    /// <param name="archiveName">
    /// The name the source archive is read as, and so the key it is decrypted and re-encrypted with.
    /// Defaults to the file's name on disc.
    /// </param>
    /// <exception cref="ArgumentException">An entry to replace is not a binary file, or is itself an archive.</exception>
    public static void Replace(string sourcePath, IReadOnlyDictionary<string, byte[]> files, GameKeys keys,
        string outputPath, string? archiveName = null)
    {
        if (files.Count == 0)
            throw new ArgumentException("nothing to replace", nameof(files));
        if (Path.GetFullPath(sourcePath).Equals(Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("the copy must be another file", nameof(outputPath));

        string name = archiveName ?? Path.GetFileName(sourcePath);

        // Find the entries before anything is written: an archive listing, without its blocks.
        int[] slots;
        RpfEncryption encryption;
        uint entryCount;
        using (var archive = RpfArchive.Open(sourcePath, keys, name))
        {
            encryption = archive.Encryption;
            entryCount = (uint)archive.Entries.Count;
            slots = files.Keys.Select(p =>
            {
                var entry = archive.Find(p) ?? throw new FileNotFoundException($"{name}: no {p}");
                if (entry is not RpfBinaryEntry binary)
                    throw new ArgumentException($"{name}/{p}: only binary files can be replaced");
                if (binary.IsArchive)
                    throw new ArgumentException($"{name}/{p}: nested archives are not replaced");
                // The index into Entries is the entry's slot in the table, which is what the loop
                // below rewrites.
                return archive.Entries.ToList().IndexOf(entry);
            }).ToArray();
        }

        // The source is read only; every write below goes to the copy.
        File.Copy(sourcePath, outputPath, overwrite: true);
        using var stream = new FileStream(outputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var header = new byte[16];
        stream.ReadExactly(header);
        // The top bit of this word is a flag, not part of the name table's length.
        uint table = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)) & 0x7fffffff;
        var lookup = new byte[(int)entryCount * 16];
        var names = new byte[(int)table];
        stream.ReadExactly(lookup);
        stream.ReadExactly(names);

        // ---- decrypt, exactly as RpfArchive does ----

        long archiveEnd = stream.Length;
        // The key uses the source length, which must be read before anything is appended.
        Decrypt(encryption, lookup, names, keys, name, (uint)archiveEnd);

        long cursor = Align(archiveEnd); // appended files go where the source's data ended
        foreach (var (path, replacement) in files.Keys.Zip(files.Values))
        {
            int at = slots[Array.IndexOf(files.Keys.ToArray(), path)] * 16;
            uint nameField = U32(lookup, at), sizeField = U32(lookup, at + 4), uncompressed = U32(lookup, at + 8);
            uint oldBlock = (sizeField >> 8) & 0xffffff;
            uint stored = nameField >> 16 | (sizeField & 0xff) << 16;
            // Blocks the entry already takes up, rounded up; an entry of 1000 bytes takes 2
            // blocks, or 1024 bytes.
            long oldBlocks = ((stored != 0 ? stored : uncompressed) + Block - 1) / Block;
            long offsetBytes, end;
            // A file at block 0 is never written over, since that block holds the header and the
            // table.
            if (replacement.Length <= oldBlocks * Block && oldBlock != 0)
            {
                offsetBytes = oldBlock * (long)Block; // fits where it was: nothing else moves
                end = offsetBytes + oldBlocks * Block;
            }
            else
            {
                offsetBytes = cursor; // appended at the end, like a rebuild
                cursor = end = Align(offsetBytes + replacement.Length);
            }
            // The block offset has only 24 bits in the table, so anything past block 0xffffff
            // cannot be pointed at.
            if (offsetBytes / Block > 0xffffff)
                throw new IOException($"{name}: the archive would grow past what its table can point at");
            stream.Position = offsetBytes;
            stream.Write(replacement);
            if (end > offsetBytes + replacement.Length) // block alignment's tail
                stream.Write(new byte[end - offsetBytes - replacement.Length]);
            // Keeping only the name offset clears the compressed size, which marks the entry as
            // stored, and the packed size byte is cleared too.
            uint kept = nameField & 0xffff; // its name offset stays
            BinaryPrimitives.WriteUInt32LittleEndian(lookup.AsSpan(at), kept);
            // Storing the whole length in the third word works because a zero compressed size
            // makes readers use that word as the stored size.
            BinaryPrimitives.WriteUInt32LittleEndian(lookup.AsSpan(at + 4), (uint)(offsetBytes / Block) << 8);
            BinaryPrimitives.WriteUInt32LittleEndian(lookup.AsSpan(at + 8), (uint)replacement.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(lookup.AsSpan(at + 12), 0); // not encrypted
        }
        // Padding the last append out to a whole block keeps the next append, and readers that
        // round up, inside the file.
        if (stream.Length < cursor)
            stream.SetLength(cursor);

        // ---- back to the source's format, so the game reads what it expects ----

        long finalLength = stream.Length;
        // NG keys use the final length, so encryption must come after the last append or the game
        // will fail to decrypt the table.
        Encrypt(encryption, lookup, names, keys, name, (uint)finalLength);

        stream.Position = 16;
        stream.Write(lookup);
        stream.Write(names);
        stream.Flush(true);
    }

    static long Align(long n) => (n + Block - 1) / Block * Block;

    private static void Decrypt(RpfEncryption enc, byte[] table, byte[] names, GameKeys keys, string name, uint size)
    {
        switch (enc)
        {
            // OPEN archives are written back as they were, so Encrypt has no case for them and
            // does nothing.
            case RpfEncryption.None or RpfEncryption.Open:
                return;
            case RpfEncryption.Ng:
                var ng = new NgCipher(keys);
                ng.Decrypt(table, name, size);
                ng.Decrypt(names, name, size);
                return;
            case RpfEncryption.Aes:
                if (!keys.HasAes) throw new KeysMissingException("AES");
                AesCipher.Decrypt(table, keys.Aes);
                AesCipher.Decrypt(names, keys.Aes);
                return;
            default:
                throw new RpfUnsupportedException($"{name}: archives encrypted as 0x{(uint)enc:X8} are not written");
        }
    }

    static void Encrypt(RpfEncryption enc, byte[] table, byte[] names, GameKeys keys, string name, uint size)
    {
        switch (enc)
        {
            case RpfEncryption.None:
                return;
            case RpfEncryption.Ng:
                var ng = Encryptor(keys);
                ng.Encrypt(table, name, size);
                ng.Encrypt(names, name, size);
                return;
            case RpfEncryption.Aes:
                AesCipher.Encrypt(table, keys.Aes);
                AesCipher.Encrypt(names, keys.Aes);
                return;
        }
    }

    // One encryptor per key set, reused for every archive written with it.
    static readonly ConditionalWeakTable<GameKeys, NgEncryptor> encryptors = new();

    /// <summary>
    /// The table holds its key weakly, so an encryptor goes away together with its GameKeys.
    /// </summary>
    private static NgEncryptor Encryptor(GameKeys keys) => encryptors.GetValue(keys, static k => new NgEncryptor(k));

    static uint U32(byte[] b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o, 4));
}
