using System.Buffers.Binary;
using Forge.Engine.Crypto;

namespace ForgeEngine.Tests;

public class CipherTests
{
    static readonly GameKeys Keys = Make.Keys();

    [Fact]
    public void Ng_decrypts_what_it_encrypts_and_leaves_a_partial_block()
    {
        // 37 bytes are two whole 16-byte blocks and 5 more: only the first 32 bytes change, and
        // the 5-byte tail stays as it was.
        var plain = Make.Bytes(37);
        var data = (byte[])plain.Clone();
        new NgEncryptor(Keys).Encrypt(data, "file.rpf", 4096);
        Assert.NotEqual(plain[..32], data[..32]);
        Assert.Equal(plain[32..], data[32..]);
        var ng = new NgCipher(Keys);
        // The encryptor and the cipher must pick the same key from the name and size, or the
        // decrypt below could not restore the data.
        Assert.Equal(new NgEncryptor(Keys).KeyIndex("file.rpf", 4096), ng.KeyIndex("file.rpf", 4096));
        ng.Decrypt(data, "file.rpf", 4096);
        Assert.Equal(plain, data);
        Assert.Equal("NG", Assert.Throws<KeysMissingException>(() => new NgCipher(GameKeys.None)).Kind);
    }

    [Fact]
    public void Aes_round_trips_whole_blocks()
    {
        // 40 bytes are 32 in whole AES blocks plus 8 that are left unencrypted.
        var plain = Make.Bytes(40);
        var data = (byte[])plain.Clone();
        AesCipher.Encrypt(data, Keys.Aes!);
        Assert.Equal(plain[32..], data[32..]);
        AesCipher.Decrypt(data, Keys.Aes!);
        Assert.Equal(plain, data);
        Assert.Throws<ArgumentException>(() => AesCipher.Decrypt(data, new byte[16]));
    }

    [Fact]
    public void Awc_banks_open_only_with_their_key()
    {
        var bank = Make.Bytes(64);
        BinaryPrimitives.WriteUInt32LittleEndian(bank, AwcCipher.Magic);
        var sealedBank = (byte[])bank.Clone();
        AwcCipher.Encrypt(sealedBank, Keys.AwcKey!);
        Assert.False(AwcCipher.IsPlain(sealedBank));
        Assert.Equal(bank, AwcCipher.Plain(sealedBank, Keys));
        // A bank that is already plain comes back as the same array and needs no keys.
        Assert.Same(bank, AwcCipher.Plain(bank, GameKeys.None));

        var other = new GameKeys { AwcKey = [1, 2, 3, 4] };
        Assert.Throws<InvalidDataException>(() => AwcCipher.Plain(sealedBank, other));
        Assert.Equal("AWC", Assert.Throws<KeysMissingException>(() => AwcCipher.Plain(sealedBank, GameKeys.None)).Kind);
        // A sealed bank cut short by two bytes is refused as bad data.
        Assert.Throws<InvalidDataException>(() => AwcCipher.Plain(sealedBank[..62], Keys));
    }

    [Fact]
    public void File_names_hash_one_at_a_time()
    {
        // With a table that maps every byte to itself, the results can be checked against the
        // plain one-at-a-time hash.
        var identity = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        Assert.Equal(0xca2e9442u, FileNameHash.Compute("a", identity));
        Assert.Equal(0x519e91f5u, FileNameHash.Compute("The quick brown fox jumps over the lazy dog", identity));
        // A character past U+00FF and a table shorter than 256 bytes are both refused.
        Assert.Throws<ArgumentException>(() => FileNameHash.Compute("\u0100", identity));
        Assert.Throws<ArgumentException>(() => FileNameHash.Compute("a", new byte[10]));
    }
}
