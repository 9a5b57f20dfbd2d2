using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Forge.Engine.Crypto;
using Forge.Engine.Rpf;

namespace ForgeEngine.Tests;

public class RpfTests
{
    /// <summary>
    /// One fixed key set, so every archive built here opens with the same keys.
    /// </summary>
    static readonly GameKeys Keys = Make.Keys();
    /// <summary>
    /// Repetitive text, so deflate actually shrinks it.
    /// </summary>
    static readonly byte[] Text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("<order value=\"3\"/> ", 60)));

    /// <summary>
    /// Covers a stored file, a deflated one (encrypted only under AES and NG), two resources (one
    /// encrypted), and a nested archive.
    /// </summary>
    static byte[] Sample(RpfEncryption enc) => Make.Rpf("x.rpf", enc, Keys,
        new F("a/plain.txt", Make.Bytes(700)),
        new F("a/packed.xml", Text, Deflate: true, Encrypt: enc is RpfEncryption.Aes or RpfEncryption.Ng),
        new F("model.ydr", Make.Bytes(300, 3), Resource: true),
        new F("script.ysc", Make.Bytes(100, 4), Resource: true, Encrypt: true),
        new F("inner.rpf", Make.Rpf("inner.rpf", RpfEncryption.None, Keys, new F("deep/note.txt", Text))));

    [Theory]
    [InlineData(RpfEncryption.None)]
    [InlineData(RpfEncryption.Open)]
    [InlineData(RpfEncryption.Aes)]
    [InlineData(RpfEncryption.Ng)]
    public void Reads_every_kind_of_entry(RpfEncryption enc)
    {
        var bytes = Sample(enc);
        var file = Path.Combine(Make.Temp(), "x.rpf");
        File.WriteAllBytes(file, bytes);
        using var onDisk = RpfArchive.Open(file, Keys);
        using var inMemory = RpfArchive.Open(bytes, "x.rpf", Keys);
        foreach (var a in new[] { onDisk, inMemory })
        {
            Assert.Equal(enc, a.Encryption);
            // Lookup ignores case and accepts backslashes.
            Assert.Equal(Make.Bytes(700), a.Extract((RpfFileEntry)a.Find("A\\Plain.TXT")!));
            Assert.Equal(Text, a.Extract((RpfFileEntry)a.Find("a/packed.xml")!));
            var model = a.Extract((RpfFileEntry)a.Find("model.ydr")!);
            Assert.Equal(RpfArchive.Rsc7Magic, BinaryPrimitives.ReadUInt32LittleEndian(model));
            Assert.Equal(0x28, BinaryPrimitives.ReadInt32LittleEndian(model.AsSpan(4)));
            Assert.Equal(Make.Bytes(300, 3), model[16..]);
            // A script is always encrypted past its header: with AES in an AES archive, else with NG.
            Assert.Equal(Make.Bytes(100, 4), a.Extract((RpfFileEntry)a.Find("script.ysc")!)[16..]);
            Assert.Null(a.Find("a/missing.txt"));
            using var nested = a.OpenNested((RpfBinaryEntry)a.Find("inner.rpf")!);
            // A nested archive keeps a link to the archive it was read from.
            Assert.Same(a, nested.Parent);
            Assert.Equal(Text, nested.Extract((RpfFileEntry)nested.Find("deep/note.txt")!));
        }
    }

    [Fact]
    public void Refuses_what_it_cannot_read()
    {
        var bytes = Sample(RpfEncryption.None);
        // An unknown tag at offset 12 is unsupported rather than malformed.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), BinaryPrimitives.ReadUInt32LittleEndian("CFXP"u8));
        Assert.Throws<RpfUnsupportedException>(() => RpfArchive.Open(bytes, "x.rpf", Keys));

        bytes = Sample(RpfEncryption.None);
        // Offset 28 is the root's child count. 99 points past the entry table.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(16 + 12), 99);
        Assert.Throws<RpfFormatException>(() => RpfArchive.Open(bytes, "x.rpf", Keys));

        var aes = Sample(RpfEncryption.Aes);
        Assert.Throws<KeysMissingException>(() => RpfArchive.Open(aes, "x.rpf", GameKeys.None));
        // The NG key depends on the name, so the same bytes under another name are garbage.
        Assert.Throws<RpfFormatException>(() => RpfArchive.Open(Sample(RpfEncryption.Ng), "y.rpf", Keys));
    }

    [Fact]
    public void Unpacks_through_nested_archives_into_a_zip()
    {
        // Five files: the nested archive is replaced by its contents.
        var files = RpfUnpack.Files(Sample(RpfEncryption.Ng), "x.rpf", Keys);
        Assert.Contains(files, f => f.Path == "inner.rpf/deep/note.txt" && f.Data.SequenceEqual(Text));
        Assert.DoesNotContain(files, f => f.Path == "inner.rpf");
        Assert.Equal(5, files.Count);

        using var zip = new ZipArchive(new MemoryStream(RpfUnpack.Zip(files)));
        // The zip keeps the file order.
        Assert.Equal(files.Select(f => f.Path), zip.Entries.Select(e => e.FullName));
        using var s = zip.GetEntry("a/packed.xml")!.Open();
        var read = new MemoryStream();
        s.CopyTo(read);
        Assert.Equal(Text, read.ToArray());
    }

    [Theory]
    [InlineData(RpfEncryption.Aes)]
    [InlineData(RpfEncryption.Ng)]
    public void Patches_in_place_and_by_appending(RpfEncryption enc)
    {
        var dir = Make.Temp();
        var source = Path.Combine(dir, "x.rpf");
        var output = Path.Combine(dir, "out.rpf");
        var original = Sample(enc);
        File.WriteAllBytes(source, original);
        var small = Make.Bytes(600, 9);
        var large = Make.Bytes(5000, 10);
        RpfPatcher.Replace(source, new Dictionary<string, byte[]> { ["a/plain.txt"] = small, ["a/packed.xml"] = large }, Keys, output);

        Assert.Equal(original, File.ReadAllBytes(source));
        // The 600 bytes fit in place. The 5000 bytes are appended, rounded up to 5120.
        Assert.Equal(original.Length + 5120, new FileInfo(output).Length);
        // The name is given because NG keys follow the archive name, not out.rpf.
        using var a = RpfArchive.Open(output, Keys, "x.rpf");
        var plain = (RpfBinaryEntry)a.Find("a/plain.txt")!;
        Assert.Equal(small, a.Extract(plain));
        Assert.Equal(large, a.Extract((RpfFileEntry)a.Find("a/packed.xml")!));
        // A replaced file is written stored and unencrypted.
        Assert.False(plain.Encrypted || plain.Compressed);
        Assert.Equal(Make.Bytes(300, 3), a.Extract((RpfFileEntry)a.Find("model.ydr")!)[16..]);

        // A nested archive cannot be replaced.
        Assert.Throws<ArgumentException>(() => RpfPatcher.Replace(source, new Dictionary<string, byte[]> { ["inner.rpf"] = small }, Keys, output));
    }
}
