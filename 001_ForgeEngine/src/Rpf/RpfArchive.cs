using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Forge.Engine.Crypto;

namespace Forge.Engine.Rpf;

/// <summary>
/// An RPF7 archive, opened on a file, on bytes in memory, or in place inside another archive.
///
/// Opening reads two small blocks – the header and the file table – and everything else is
/// fetched per file when it is extracted.
/// </summary>
public sealed class RpfArchive : IDisposable
{
    /// <summary><c>RPF7</c>.</summary>
    public const uint Magic = 0x52504637;
    /// <summary><c>RSC7</c>, the header written ahead of an embedded resource's data.</summary>
    public const uint Rsc7Magic = 0x37435352;

    const uint DirIdent = 0x7fffff00;
    const int Block = 512;

    private readonly Dictionary<string, RpfEntry> byPath = new(StringComparer.Ordinal);
    private readonly Stream stream;
    private readonly bool ownsStream;
    private readonly object gate;
    private readonly GameKeys keys;
    private NgCipher? ng;

    /// <summary>The file name the archive was opened under.</summary>
    public string Name { get; }

    /// <summary>Where the header is within the opened stream: 0 unless the archive is nested inside another.</summary>
    public long Offset { get; }

    /// <summary>How many bytes belong to the archive.</summary>
    public long Size { get; }

    /// <summary>How the table and the names are encrypted; encrypted files use the same scheme.</summary>
    public RpfEncryption Encryption { get; }

    /// <summary>The archive this one is nested in, or <c>null</c> when it was opened on disc or in memory.</summary>
    public RpfArchive? Parent { get; }

    public RpfDirectoryEntry Root { get; }

    /// <summary>Every entry, directories included, in table order.</summary>
    public IReadOnlyList<RpfEntry> Entries { get; }

    /// <summary>Opens an archive stored as a file, rather than one inside another archive.</summary>
    /// <exception cref="Crypto.KeysMissingException">The archive is encrypted and the key needed to open it is not set up yet.</exception>
    public static RpfArchive Open(string path, GameKeys keys, string? name = null)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536,
            FileOptions.RandomAccess);
        try
        {
            return new RpfArchive(stream, true, new object(), name ?? Path.GetFileName(path), 0, stream.Length, keys, null);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Opens an archive already held in memory.</summary>
    public static RpfArchive Open(byte[] data, string name, GameKeys keys)
        => new(new MemoryStream(data, writable: false), true, new object(), name, 0, data.Length, keys, null);

    private RpfArchive(Stream stream, bool ownsStream, object gate, string name, long offset, long size, GameKeys keys, RpfArchive? parent)
    {
        this.stream = stream;
        this.ownsStream = ownsStream;
        this.gate = gate;
        this.keys = keys;
        Name = name;
        Offset = offset;
        Size = size;
        Parent = parent;

        // The header is never encrypted: four magic bytes, then the entry count, the length
        // of the name table – its top bit is a flag – and the encryption.
        if (size < 16)
            throw new RpfFormatException($"{name}: too small for an RPF7 header");
        var header = ReadAt(offset, 16);
        if (U32(header, 0) != Magic)
            throw new RpfFormatException($"{name}: not an RPF7 archive");
        uint count = U32(header, 4);
        uint namesLength = U32(header, 8) & 0x7fffffff;
        Encryption = (RpfEncryption)U32(header, 12);
        if (count == 0)
            throw new RpfFormatException($"{name}: no entries");
        // The sum is taken in ulong so that a count and name length near uint.MaxValue cannot wrap
        // round and pass the check; the header's 16 bytes and 16 per entry come before the names.
        if (16UL + count * 16UL + namesLength > (ulong)size)
            throw new RpfFormatException($"{name}: the table runs past the archive");

        // The table starts right after the 16 byte header and the names right after the table,
        // both at offsets relative to the archive's own Offset.
        var table = ReadAt(offset + 16, (int)count * 16);
        var names = ReadAt(offset + 16 + count * 16, (int)namesLength);
        switch (Encryption)
        {
            case RpfEncryption.None:
            case RpfEncryption.Open:
                break;
            case RpfEncryption.Aes:
                AesCipher.Decrypt(table, RequireAes());
                AesCipher.Decrypt(names, RequireAes());
                break;
            // The name and the length are part of the key, so a file renamed or opened under the
            // wrong name decrypts to garbage and fails the root check below.
            case RpfEncryption.Ng: // keyed by the file name and the archive length
                Ng().Decrypt(table, name, (uint)size);
                Ng().Decrypt(names, name, (uint)size);
                break;
            case RpfEncryption.Cfxp:
                throw new RpfUnsupportedException($"{name}: FiveM-encrypted archives cannot be read");
            default:
                throw new RpfFormatException($"{name}: unknown encryption 0x{(uint)Encryption:X8}");
        }

        (Root, Entries) = ParseTable(table, names, count);
    }

    private (RpfDirectoryEntry root, IReadOnlyList<RpfEntry> entries) ParseTable(byte[] t, byte[] names, uint count)
    {
        // The first slot is the root directory.
        var slots = new (uint first, uint ident, uint third, uint fourth)[count];
        for (int i = 0; i < count; i++)
            slots[i] = (U32(t, i * 16), U32(t, i * 16 + 4), U32(t, i * 16 + 8), U32(t, i * 16 + 12));
        // This check is the first sign of a wrong key or name, since a decrypted table with the
        // wrong key rarely has DirIdent here.
        if (slots[0].ident != DirIdent)
            throw new RpfFormatException($"{Name}: entry 0 is not the root directory");

        // Walk down from the root to learn each entry's directory. A well-formed table has
        // every entry exactly once; a malformed one must not be able to loop or to name an
        // entry twice, both of which would blow up how much memory the listing costs.
        var parent = new string?[count];
        // The root's path is empty, which is also how later steps tell it apart from every other
        // entry.
        parent[0] = "";
        var pending = new Stack<int>();
        pending.Push(0);
        while (pending.Count > 0)
        {
            int directory = pending.Pop();
            uint first = slots[directory].third, used = slots[directory].fourth;
            // A directory's third word is its first child's index and its fourth word how many
            // children follow, so the range must fit inside the table.
            if (first + used > count)
                throw new RpfFormatException($"{Name}: directory \"{parent[directory]}\" points past the table");
            for (uint child = first; child < first + used; child++)
            {
                // A non-null parent means the entry was already reached, which covers both a child
                // listed twice and a directory that contains itself or an ancestor.
                if (parent[child] is not null)
                    throw new RpfFormatException($"{Name}: entry {child} is listed twice");
                // Paths are lower-cased here so Find can match them case-insensitively with an
                // ordinal lookup.
                string leaf = NameAt(names, NameOffset(slots[child])).ToLowerInvariant();
                parent[child] = parent[directory].Length == 0 ? leaf : parent[directory] + '/' + leaf;
                if (slots[child].ident == DirIdent)
                    pending.Push((int)child);
            }
        }

        var entries = new RpfEntry[count];
        for (int i = 0; i < count; i++)
        {
            var (first, ident, third, fourth) = slots[i];
            string name = NameAt(names, NameOffset(slots[i]));
            // An entry no directory reached is rejected rather than left without a path.
            string path = parent[i] ?? throw new RpfFormatException($"{Name}: entry {i} is in no directory");
            if (ident == DirIdent)
            {
                entries[i] = new RpfDirectoryEntry { Name = name, Path = path, Archive = this };
                continue;
            }
            // In a binary entry the second word packs the block offset in its top 24 bits and the
            // high byte of the stored size in its low 8 bits; for example ident 0x00000301 with
            // first 0x00100000 gives offset 3 and size 0x10010.
            if ((ident & 0x80000000) == 0) // binary
            {
                // The fourth word is the encryption flag, where only 0 and 1 are accepted.
                if (fourth > 1)
                    throw new RpfFormatException($"{Name}: entry {i} has encryption type {fourth}");
                entries[i] = new RpfBinaryEntry
                {
                    Name = name, Path = path, Archive = this,
                    FileSize = (first >> 16) | ((ident & 0xff) << 16),
                    FileOffset = (ident >> 8) & 0x00ffffff,
                    UncompressedSize = third,
                    Encrypted = fourth == 1,
                };
                continue;
            }
            // resource: a size field of all ones is read from the block's own header
            uint blocks = (ident >> 8) & 0x7fffff;
            uint sizeField = first >> 16 | ((ident & 0xff) << 16);
            // 16777215 is 0xffffff, the largest value the 24 bit field holds; larger resources
            // store their real size in their block's header.
            if (sizeField == 16777215)
            {
                var big = ReadAt(Offset + blocks * (long)Block, 16);
                // The true size is spread over four scattered bytes of that header, high byte at
                // index 2 and low byte at index 7.
                sizeField = big[7] | (uint)big[14] << 8 | (uint)big[5] << 16 | (uint)big[2] << 24;
            }
            entries[i] = new RpfResourceEntry
            {
                Name = name, Path = path, Archive = this,
                FileSize = sizeField,
                FileOffset = blocks,
                SystemFlags = third,
                GraphicsFlags = fourth,
            };
        }

        // Attach, and collect the by-path view of the archive.
        for (int i = 0; i < count; i++)
        {
            var directory = entries[i] as RpfDirectoryEntry;
            // The child ranges were checked during the walk, so this index cannot leave the array.
            for (uint child = slots[i].third; directory is not null && child < slots[i].third + slots[i].fourth; child++)
                directory.children.Add(entries[child]);
            // The root has an empty path and is left out of the by-path view, so Find never
            // returns it.
            if (parent[i].Length > 0)
                byPath[parent[i]!] = entries[i];
        }
        return ((RpfDirectoryEntry)entries[0], entries);
    }

    // A directory's name offset is its whole first word; a file's is the low half of it.
    private static uint NameOffset((uint first, uint ident, uint third, uint fourth) e)
        => e.ident == DirIdent ? e.first : e.first & 0xffff;

    private string NameAt(byte[] names, uint offset)
    {
        // An empty name table only works for the root, whose offset is 0; any other offset fails
        // the next check.
        if (names.Length == 0 && offset == 0)
            return ""; // the root has no name
        if (offset >= names.Length)
            throw new RpfFormatException($"{Name}: a name points past the name table");
        // A name runs to the next zero byte or, lacking one, to the end of the table.
        int end = Array.IndexOf(names, (byte)0, (int)offset);
        if (end < 0) end = names.Length;
        return Encoding.UTF8.GetString(names, (int)offset, end - (int)offset);
    }

    /// <summary>The entry at <paramref name="path"/> – case-insensitive, either kind of separator – or <c>null</c>.</summary>
    public RpfEntry? Find(string path)
        => byPath.GetValueOrDefault(Normalize(path));

    /// <summary>
    /// Separators and case are folded the same way the table paths were built, so callers can pass
    /// either style.
    /// </summary>
    public static string Normalize(string path) => path.Replace('\\', '/').Trim('/').ToLowerInvariant();

    /// <summary>
    /// The file's bytes – decrypted and inflated: an embedded resource carries its 16 byte header.
    /// </summary>
    public byte[] Extract(RpfFileEntry entry)
    {
        // Offsets are relative to this archive, so an entry from another one would read the wrong
        // bytes.
        if (!ReferenceEquals(entry.Archive, this))
            throw new ArgumentException("the entry belongs to another archive", nameof(entry));
        return entry switch
        {
            RpfBinaryEntry binary => ExtractBinary(binary),
            RpfResourceEntry resource => ExtractResource(resource),
            _ => throw new ArgumentException("not a file", nameof(entry)),
        };
    }

    private byte[] ExtractBinary(RpfBinaryEntry e)
    {
        long offset = e.FileOffset * (long)Block;
        long length = e.StoredSize;
        // An archive nested at the end of its parent can end mid-block: what is read
        // stops at that end rather than being padded out to it. Anywhere else the
        // entry is real data, and missing it is an error.
        if (offset + length > Size)
        {
            // Only a plain, stored nested archive may be cut short; a compressed file needs its
            // whole deflate stream, and an offset already past the end has nothing to read.
            if (e.Compressed || !e.IsArchive || offset >= Size)
                throw new RpfFormatException($"{Name}/{e.Path}: data runs past the archive");
            length = Size - offset;
        }
        var data = ReadAt(Offset + offset, checked((int)length));
        if (e.Encrypted)
            DecryptFile(data, e.Name, e.UncompressedSize);
        if (!e.Compressed)
            return data;

        // A raw deflate stream, inflated to exactly the size the table declares.
        var inflated = new byte[(int)e.UncompressedSize];
        using var inflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
        try
        {
            // ReadExactly fails if the stream ends early; extra compressed data past the declared
            // size is not read.
            inflate.ReadExactly(inflated);
        }
        catch (EndOfStreamException)
        {
            throw new RpfFormatException($"{Name}/{e.Path}: inflates to less than {e.UncompressedSize} bytes");
        }
        return inflated;
    }

    private byte[] ExtractResource(RpfResourceEntry e)
    {
        long offset = e.FileOffset * (long)Block;
        if (offset + e.FileSize > Size)
            throw new RpfFormatException($"{Name}/{e.Path}: data runs past the archive");
        var data = ReadAt(Offset + offset, (int)e.FileSize);
        // The first 16 bytes are left alone because they are overwritten with a rebuilt RSC7
        // header below.
        if (e.Encrypted && data.Length > 16) // only ever encrypted past the header
            DecryptFile(data.AsSpan(16), e.Name, e.FileSize);
        var result = data;
        // a block shorter than a header is padded out to one, so there is room to write it
        if (result.Length < 16)
            result = [.. result, .. new byte[16 - result.Length]];
        // The header is rebuilt from the table's flags, so what the archive had in those 16 bytes
        // is replaced.
        BinaryPrimitives.WriteUInt32LittleEndian(result, Rsc7Magic);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(4), (int)e.Version);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(8), e.SystemFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(12), e.GraphicsFlags);
        return result;
    }

    private void DecryptFile(Span<byte> data, string name, uint length)
    {
        if (Encryption == RpfEncryption.Aes)
            AesCipher.Decrypt(data, RequireAes());
        else
            Ng().Decrypt(data, name, length);
    }

    /// <summary>
    /// Opens a binary file stored uncompressed and unencrypted – an archive nested inside another – in place,
    /// without extracting it first.
    ///
    /// The nested archive reads through this one's stream: this one must stay open for as long as the nested
    /// one is used.
    /// </summary>
    public RpfArchive OpenNested(RpfBinaryEntry entry)
    {
        if (!ReferenceEquals(entry.Archive, this))
            throw new ArgumentException("the entry belongs to another archive", nameof(entry));
        if (entry.Compressed || entry.Encrypted)
            throw new RpfFormatException($"{Name}/{entry.Path}: a nested archive must be stored plain");
        long offset = entry.FileOffset * (long)Block;
        // The size is capped at what remains of this archive, so the nested one can never read
        // past its parent.
        long size = Math.Min(entry.StoredSize, Size - offset); // may end mid-block, same as ExtractBinary
        // The nested archive shares the stream and the lock but does not own them, so disposing it
        // leaves the parent usable.
        return new RpfArchive(stream, false, gate, entry.Name, Offset + offset, size, keys, this);
    }

    private byte[] RequireAes() => keys.HasAes ? keys.Aes : throw new Forge.Engine.Crypto.KeysMissingException("AES");
    private NgCipher Ng() => ng ??= new NgCipher(keys);

    /// <summary>Reads exactly <paramref name="length"/> bytes, from a stream this object may not be the only user of.</summary>
    private byte[] ReadAt(long position, int length)
    {
        var buffer = new byte[length];
        // Setting the position and reading must happen as one step, because nested archives share
        // this stream and lock.
        lock (gate)
        {
            stream.Position = position;
            stream.ReadExactly(buffer);
        }
        return buffer;
    }

    private static uint U32(byte[] b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o, 4));

    public void Dispose()
    {
        if (ownsStream)
            stream.Dispose();
    }
}

/// <summary>How an archive's table and names are encrypted.</summary>
public enum RpfEncryption : uint
{
    None = 0,
    Open = 0x4e45504f, // "OPEN"
    Aes = 0x0ffffff9,
    Ng = 0x0fefffff,
    /// <summary>FiveM's own encryption; kept so opening one says that rather than decoding garbage.</summary>
    Cfxp = 0x50584643,
}

/// <summary>A file or folder in an <see cref="RpfArchive"/> table.</summary>
public abstract class RpfEntry
{
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required RpfArchive Archive { get; init; }
}

public sealed class RpfDirectoryEntry : RpfEntry
{
    internal readonly List<RpfEntry> children = [];
    public IReadOnlyList<RpfEntry> Children => children;
}

/// <summary>An entry with data to extract.</summary>
public abstract class RpfFileEntry : RpfEntry
{
    public required uint FileOffset { get; init; }
    public required uint FileSize { get; init; }
}

/// <summary>
/// An ordinary file, stored uncompressed when <see cref="FileSize"/> is zero.
/// </summary>
public sealed class RpfBinaryEntry : RpfFileEntry
{
    public required uint UncompressedSize { get; init; }
    public required bool Encrypted { get; init; }

    /// <summary>Whether the data is a deflate stream and inflates to <see cref="UncompressedSize"/>.</summary>
    public bool Compressed => FileSize != 0;
    public uint StoredSize => FileSize != 0 ? FileSize : UncompressedSize;

    /// <summary>Whether the file is itself an RPF7 archive to be opened.</summary>
    public bool IsArchive => Name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase);
}

/// <summary>An embedded resource: <see cref="FileSize"/> is the size of its own block, 16 byte header included.</summary>
public sealed class RpfResourceEntry : RpfFileEntry
{
    public required uint SystemFlags { get; init; }
    public required uint GraphicsFlags { get; init; }

    /// <summary>
    /// Asset version, from the flags: bits 28..31 of each word, <c>((sys >> 28) &amp; 0xF) &lt;&lt; 4 | ((graphics >> 28) &amp; 0xF)</c>.
    /// </summary>
    public int Version => (int)((SystemFlags >>> 28 & 0xf) << 4 | GraphicsFlags >>> 28 & 0xf);

    /// <summary>
    /// Only <c>.ysc</c> resources are encrypted, past their header.
    /// </summary>
    public bool Encrypted => Name.EndsWith(".ysc", StringComparison.OrdinalIgnoreCase);
}

public class RpfException(string message) : Exception(message);
public sealed class RpfFormatException(string message) : RpfException(message);

/// <summary>Bytes this reader cannot undo, given the keys it has.</summary>
public sealed class RpfUnsupportedException(string message) : RpfException(message);
