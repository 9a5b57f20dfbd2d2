using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Resources;
using Forge.Engine.Crypto;

namespace Forge.Engine.Keys;

/// <summary>
/// The keys CodeWalker carries in its core library as the resource "magic": masked with a
/// generator seeded from the AES key, encrypted with that key and deflated. The dll is read as
/// a file and never loaded.
/// </summary>
public static class CodeWalkerMagic
{
    public const string Dll = "CodeWalker.Core.dll";
    const string Resources = "CodeWalker.Core.Properties.Resources.resources";

    /// <summary>Every folder holding <see cref="Dll"/>, breadth-first, each root down to <paramref name="depth"/> levels.</summary>
    public static IEnumerable<string> Search(IEnumerable<string> roots, int depth)
    {
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        var queue = new Queue<(string Folder, int Depth)>(roots.Select(r => (r, 0)));
        while (queue.Count > 0)
        {
            var (folder, d) = queue.Dequeue();
            if (File.Exists(Path.Combine(folder, Dll))) yield return folder;
            if (d >= depth) continue;
            List<string> children;
            try { children = Directory.EnumerateDirectories(folder, "*", options).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { continue; }
            foreach (var child in children) queue.Enqueue((child, d + 1));
        }
    }

    /// <summary>The NG keys, NG decrypt tables, hash lookup table and AWC key the dll's magic holds.</summary>
    public static GameKeys Read(string dll, byte[] aes)
    {
        var data = Magic(dll) ?? throw new InvalidDataException($"{dll}: no magic resource");

        // Four fills of one generator, seeded with the AES key's one-at-a-time hash, are taken off.
        // FileNameHash through a table that maps each byte to itself is that hash.
        var random = new Random((int)FileNameHash.Compute(System.Text.Encoding.Latin1.GetString(aes), Identity));
        var mask = new byte[data.Length];
        for (var k = 0; k < 4; k++)
        {
            random.NextBytes(mask);
            for (var i = 0; i < data.Length; i++) data[i] -= mask[i];
        }
        AesCipher.Decrypt(data, aes);

        const int ngKeys = GameKeys.NgKeyCount * GameKeys.NgKeyLength, tables = GameKeys.NgRounds * 16 * 256 * 4;
        var plain = new byte[ngKeys + tables + GameKeys.HashLutLength + 16];
        using (var inflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
        {
            try { inflate.ReadExactly(plain); }
            catch (EndOfStreamException) { throw new InvalidDataException($"{dll}: the magic is too short"); }
        }
        return new GameKeys
        {
            NgKeys = KeyLoader.NgKeys(plain[..ngKeys]),
            NgDecryptTables = KeyLoader.Tables(plain[ngKeys..(ngKeys + tables)]),
            HashLut = plain[(ngKeys + tables)..(ngKeys + tables + GameKeys.HashLutLength)],
            AwcKey = KeyLoader.AwcKey(plain[^16..]),
        };
    }

    /// <summary>The raw bytes of the "magic" array in the dll's embedded resources.</summary>
    static byte[]? Magic(string dll)
    {
        using var pe = new PEReader(File.OpenRead(dll));
        var md = pe.GetMetadataReader();
        foreach (var handle in md.ManifestResources)
        {
            var res = md.GetManifestResource(handle);
            if (!res.Implementation.IsNil || md.GetString(res.Name) != Resources) continue;
            var directory = pe.PEHeaders.CorHeader!.ResourcesDirectory;
            var at = pe.GetSectionData(directory.RelativeVirtualAddress).GetReader((int)res.Offset, directory.Size - (int)res.Offset);
            var blob = at.ReadBytes(at.ReadInt32());
            using var reader = new ResourceReader(new MemoryStream(blob));
            try { reader.GetResourceData("magic", out _, out var bytes); return bytes.AsSpan(4).ToArray(); }
            catch (ArgumentException) { return null; }
        }
        return null;
    }

    static readonly byte[] Identity = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
}
