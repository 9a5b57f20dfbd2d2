using System.IO.Compression;

namespace Forge.Engine.Rpf;

/// <summary>
/// Every file an RPF7 archive holds, in one pass over its table: the archives nested inside it are opened in place, so
/// their decrypted bytes are never copied to carry them up a level.
/// </summary>
public static class RpfUnpack
{
    /// <summary>How deep nested archives are opened; a nest below that is kept as a file.</summary>
    public const int MaxDepth = 8;

    /// <summary>
    /// What the whole tree unpacks to is capped too: the compressed size of an entry says nothing about the
    /// inflated one a tampered table declares, so one small file could still cost a gigabyte.
    /// </summary>
    public const long MaxTotal = 1536L << 20; // 1.5 GB

    /// <summary>
    /// Every file's bytes, keyed by its path inside the archive, in table order.
    /// A nested archive is recursed into; one <em>stored</em> inside another is read in place by sharing the parent's stream,
    /// and one that is compressed or encrypted is extracted first.
    /// </summary>
    /// <param name="data">The archive's bytes.</param>
    public static List<(string Path, byte[] Data)> Files(byte[] data, string name, Crypto.GameKeys keys)
    {
        // An archive that fails to open under its own name is tried once more as dlc.rpf. Missing keys and
        // a tree too large would only fail the same way again, so those are not retried.
        try { return FilesAs(data, name, keys); }
        catch (Exception e) when (e is not Crypto.KeysMissingException and not RpfTooLargeException && !name.Equals("dlc.rpf", StringComparison.OrdinalIgnoreCase))
            { return FilesAs(data, "dlc.rpf", keys); }
    }

    private static List<(string Path, byte[] Data)> FilesAs(byte[] data, string name, Crypto.GameKeys keys)
    {
        using var archive = RpfArchive.Open(data, name, keys);
        var list = new List<(string, byte[])>();
        long total = 0;
        Walk(archive, "", keys, list, depth: 1, total: ref total);
        return list;
    }

    private static void Walk(RpfArchive a, string prefix, Crypto.GameKeys keys, List<(string, byte[])> list, int depth, ref long total)
    {
        foreach (var child in a.Entries)
        {
            if (child is not RpfFileEntry file) continue;
            string path = prefix + child.Path;
            // Counting the size each entry declares, before extracting it, stops an oversized tree
            // before it is read.
            total += file is RpfBinaryEntry binary ? binary.UncompressedSize : file.FileSize;
            if (total > MaxTotal)
                throw new RpfTooLargeException($"{a.Name}: unpacks to more than {MaxTotal >> 20} MB");
            // A nest at block 0 would overlap its parent's header, so it is kept as a file instead
            // of being opened.
            if (file is RpfBinaryEntry { IsArchive: true, FileOffset: > 0 } nested && depth < MaxDepth)
            {
                // A nest stored plain is opened in place, sharing this archive's stream; any other is
                // extracted first.
                RpfArchive opened;
                try
                {
                    // Opening in place avoids copying the nested archive's bytes; a compressed or
                    // encrypted one has to be extracted to be read.
                    opened = nested is { Compressed: false, Encrypted: false }
                        ? a.OpenNested(nested)
                        : RpfArchive.Open(a.Extract(nested), nested.Name, keys);
                }
                catch (RpfFormatException) // not actually an RPF7 archive, despite the name
                {
                    list.Add((path, a.Extract(file)));
                    continue;
                }
                // The nested archive was counted as one file above; its size is taken off again so
                // its bytes are not counted twice once its own files are added.
                total -= nested.UncompressedSize; // its files are counted instead
                using (opened)
                    Walk(opened, $"{path}/", keys, list, depth + 1, ref total);
            }
            else
                list.Add((path, a.Extract(file)));
        }
    }

    /// <summary>A zip of the files, stored without compression, in the order given.</summary>
    public static byte[] Zip(IEnumerable<(string Path, byte[] Data)> files)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps the memory stream readable after the zip is disposed, and disposing is
        // what writes the central directory.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, data) in files)
            {
                using var entry = archive.CreateEntry(path, CompressionLevel.NoCompression).Open();
                entry.Write(data);
            }
        }
        return memory.ToArray();
    }
}

/// <summary>An archive's unpacked tree comes to more than <see cref="RpfUnpack.MaxTotal"/>; the caller reports it.</summary>
public sealed class RpfTooLargeException(string message) : RpfException(message);
