using System.Buffers.Binary;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
using Forge.Engine.Crypto;
using Forge.Engine.Game;
using Forge.Engine.Keys;
using Forge.Engine.License;

namespace ForgeEngine.Tests;

public class KeyTests
{
    static readonly GameKeys Keys = Make.Keys(5);

    /// <summary>
    /// One SMBIOS structure: type, the length of the formatted area including this 4-byte header, a
    /// zero handle, then null-terminated strings and a final null. A structure with no strings
    /// still ends in two nulls.
    /// </summary>
    static byte[] Structure(byte type, byte[] formatted, params string[] strings)
    {
        var s = new List<byte> { type, (byte)(4 + formatted.Length), 0, 0 };
        s.AddRange(formatted);
        foreach (var t in strings) { s.AddRange(System.Text.Encoding.ASCII.GetBytes(t)); s.Add(0); }
        s.Add(0);
        if (strings.Length == 0) s.Add(0);
        return s.ToArray();
    }

    /// <summary>
    /// The raw table as Windows returns it: an 8-byte header whose length at offset 4 counts only
    /// the structures after it.
    /// </summary>
    static byte[] Smbios(params byte[][] structures)
    {
        var body = structures.SelectMany(x => x).ToArray();
        var head = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), (uint)body.Length);
        return [.. head, .. body];
    }

    [Fact]
    public void Board_uuid_comes_from_the_first_system_structure()
    {
        // The UUID goes at offset 4 of the formatted bytes, which is offset 8 of the type 1
        // structure.
        var system = new byte[4 + 16 + 3];
        Convert.FromHexString("33221100554477668899AABBCCDDEEFF").CopyTo(system, 4);
        var table = Smbios(Structure(0, new byte[20], "Vendor", "1.0"), Structure(1, system, "Maker"), Structure(127, []));
        // The first three UUID fields are little-endian, so the bytes 33 22 11 00 read as
        // 00112233.
        Assert.Equal("00112233-4455-6677-8899-AABBCCDDEEFF", PcId.BoardUuid(table));
        // A table with no system structure, or one too short to read, gives an empty string.
        Assert.Equal("", PcId.BoardUuid(Smbios(Structure(0, new byte[20], "Vendor"), Structure(127, []))));
        Assert.Equal("", PcId.BoardUuid(Smbios(Structure(1, new byte[23]))));
        Assert.Equal("", PcId.BoardUuid([1, 2, 3]));

        var hash = PcId.Hash(" id ", "00112233-4455-6677-8899-AABBCCDDEEFF");
        Assert.Equal(32, hash.Length);
        // The id is trimmed before hashing, so " id " and "id" give the same 32 bytes.
        Assert.Equal(hash, PcId.Hash("id", "00112233-4455-6677-8899-AABBCCDDEEFF"));
        Assert.NotEqual(hash, PcId.Wrap("id", "00112233-4455-6677-8899-AABBCCDDEEFF"));
        Assert.Equal(("id", "B"), PcId.Parts(" id ", "B "));
    }

    [Fact]
    public void Sealed_sets_are_the_sealed_files_of_the_plugin_folder()
    {
        var app = Make.Temp();
        var plugin = Directory.CreateDirectory(Path.Combine(app, "plugins", "mioforge-reshade")).FullName;
        // Only ".sealed" files in the plugin folder count, a name longer than 64 characters is
        // skipped, and names come back sorted without the extension.
        foreach (var f in new[] { "b.sealed", "a.sealed", "c.txt", new string('x', 65) + ".sealed" })
            File.WriteAllText(Path.Combine(plugin, f), "");
        File.WriteAllText(Path.Combine(app, "d.sealed"), "");
        Assert.Equal(["a", "b"], SealedSets.Names(app));
        // A null or missing folder gives an empty set instead of throwing.
        Assert.Empty(SealedSets.Names(null));
        Assert.Empty(SealedSets.Names(Path.Combine(app, "missing")));
    }

    static void Write(string folder, GameKeys k)
    {
        File.WriteAllBytes(Path.Combine(folder, "gtav_aes_key.dat"), k.Aes!);
        // The NG tables and the AWC key are stored as little-endian 32-bit words.
        File.WriteAllBytes(Path.Combine(folder, "gtav_ng_key.dat"), k.NgKeys!.SelectMany(x => x).ToArray());
        File.WriteAllBytes(Path.Combine(folder, "gtav_ng_decrypt_tables.dat"), Words(k.NgDecryptTables!.SelectMany(r => r.SelectMany(t => t))));
        File.WriteAllBytes(Path.Combine(folder, "gtav_hash_lut.dat"), k.HashLut!);
        File.WriteAllBytes(Path.Combine(folder, "gtav_awc_key.dat"), Words(k.AwcKey!));
    }

    static byte[] Words(IEnumerable<uint> words)
    {
        var list = words.ToArray();
        var b = new byte[list.Length * 4];
        for (var i = 0; i < list.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(i * 4), list[i]);
        return b;
    }

    [Fact]
    public void Loads_every_set_from_the_key_folder()
    {
        var folder = Make.Temp();
        Write(folder, Keys);
        var (keys, report) = KeyLoader.Load(null, folder, null, false, default);
        Assert.True(keys.HasAes && keys.HasNg && keys.HasAwc);
        Assert.True(report.Aes && report.Ng && report.Awc);
        Assert.Equal(Path.Combine(folder, "gtav_aes_key.dat"), report.AesFrom);
        Assert.Equal(Path.Combine(folder, "gtav_ng_key.dat"), report.NgFrom);
        Assert.Empty(report.Problems);
        // A deep table entry is compared, so the layout is checked, not only the size.
        Assert.Equal(Keys.NgDecryptTables![16][15], keys.NgDecryptTables![16][15]);
        Assert.Equal(Keys.AwcKey, keys.AwcKey);

        // A hash table of 255 bytes loses NG alone and gives one problem naming the file.
        File.WriteAllBytes(Path.Combine(folder, "gtav_hash_lut.dat"), new byte[255]);
        (keys, report) = KeyLoader.Load(null, folder, null, false, default);
        Assert.False(keys.HasNg);
        Assert.Null(report.NgFrom);
        Assert.Contains("gtav_hash_lut.dat", Assert.Single(report.Problems));
    }

    [Fact]
    public void Takes_the_rest_from_codewalkers_magic_and_reports_a_bare_exe()
    {
        var keyFolder = Make.Temp();
        // Only AES is in the key folder, so NG, the hash table and AWC have to come from the
        // CodeWalker library.
        File.WriteAllBytes(Path.Combine(keyFolder, "gtav_aes_key.dat"), Keys.Aes!);
        var game = Path.Combine(Make.Temp(), "game");
        Directory.CreateDirectory(game);
        File.WriteAllBytes(Path.Combine(game, "GTA5.exe"), Make.Bytes(5000));
        var codeWalker = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(game)!, "tools", "CodeWalker")).FullName;
        WriteDll(Path.Combine(codeWalker, CodeWalkerMagic.Dll), Magic(Keys));

        var (keys, report) = KeyLoader.Load(new GameInstall(game), keyFolder, null, true, default);
        Assert.True(keys.HasNg && keys.HasAwc);
        Assert.Equal(codeWalker, report.CodeWalker);
        Assert.Equal(Path.Combine(codeWalker, CodeWalkerMagic.Dll), report.NgFrom);
        Assert.Equal(Keys.NgKeys![100], keys.NgKeys![100]);
        Assert.Equal(Keys.HashLut, keys.HashLut);
        Assert.Equal(Keys.AwcKey, keys.AwcKey);

        // Without the key folder the exe is searched, and it holds no key: no AES, so no magic.
        (keys, report) = KeyLoader.Load(new GameInstall(game), null, codeWalker, false, default);
        Assert.False(keys.HasAes || keys.HasNg);
        // Each problem starts with the path it concerns.
        Assert.Contains(report.Problems, p => p.StartsWith(Path.Combine(game, "GTA5.exe")));
        Assert.Contains(report.Problems, p => p.StartsWith(codeWalker));
    }

    [Fact]
    public void Codewalker_is_searched_breadth_first_to_the_depth()
    {
        var root = Make.Temp();
        var near = Directory.CreateDirectory(Path.Combine(root, "a", "b")).FullName;
        var far = Directory.CreateDirectory(Path.Combine(root, "c", "d", "e", "f")).FullName;
        File.WriteAllText(Path.Combine(near, CodeWalkerMagic.Dll), "");
        File.WriteAllText(Path.Combine(far, CodeWalkerMagic.Dll), "");
        // a/b is two levels down and c/d/e/f is four, so depth 3 finds only the near one. Nearer
        // hits come first.
        Assert.Equal([near], CodeWalkerMagic.Search([root], 3));
        Assert.Equal([near, far], CodeWalkerMagic.Search([root], 4));
    }

    /// The keys as CodeWalker carries them: deflated, AES-encrypted, then masked.
    static byte[] Magic(GameKeys k)
    {
        // The order NG keys, tables, hash table, AWC key is the order the loader reads them back
        // in.
        byte[] plain = [.. k.NgKeys!.SelectMany(x => x), .. Words(k.NgDecryptTables!.SelectMany(r => r.SelectMany(t => t))), .. k.HashLut!, .. Words(k.AwcKey!)];
        var data = Make.Deflate(plain);
        AesCipher.Encrypt(data, k.Aes!);
        // The one-at-a-time hash of the AES key seeds Random, so the same key always gives the
        // same mask bytes.
        uint h = 0;
        foreach (var b in k.Aes!) { h += b; h += h << 10; h ^= h >> 6; }
        h += h << 3; h ^= h >> 11; h += h << 15;
        var random = new Random((int)h);
        var mask = new byte[data.Length];
        for (var n = 0; n < 4; n++)
        {
            random.NextBytes(mask);
            // Byte addition wraps at 256, so four rounds of mask can be undone by subtracting the
            // same bytes.
            for (var i = 0; i < data.Length; i++) data[i] += mask[i];
        }
        return data;
    }

    /// A library holding only the resources file with the magic, as the real one embeds it.
    static void WriteDll(string path, byte[] magic)
    {
        var resources = new MemoryStream();
        using (var w = new ResourceWriter(resources)) { w.AddResource("icon", "text"); w.AddResource("magic", magic); }
        var md = new MetadataBuilder();
        // ECMA-335 wants the <Module> type as the first type row.
        md.AddModule(0, md.GetOrAddString(CodeWalkerMagic.Dll), md.GetOrAddGuid(Guid.NewGuid()), default, default);
        md.AddAssembly(md.GetOrAddString("CodeWalker.Core"), new Version(1, 0), default, default, 0, AssemblyHashAlgorithm.Sha1);
        md.AddTypeDefinition(default, default, md.GetOrAddString("<Module>"), default,
            MetadataTokens.FieldDefinitionHandle(1), MetadataTokens.MethodDefinitionHandle(1));
        var managed = new BlobBuilder();
        var bytes = resources.ToArray();
        md.AddManifestResource(ManifestResourceAttributes.Public, md.GetOrAddString("CodeWalker.Core.Properties.Resources.resources"), default, 0);
        // A managed resource is its 4-byte length followed by its bytes, at offset 0 here.
        managed.WriteInt32(bytes.Length);
        managed.WriteBytes(bytes);
        var pe = new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(md), new BlobBuilder(), managedResources: managed);
        var blob = new BlobBuilder();
        pe.Serialize(blob);
        File.WriteAllBytes(path, blob.ToArray());
    }
}
