using System.Linq;

namespace Forge.Engine.Crypto;

/// <summary>The game's keys and tables, each set optional.</summary>
public sealed class GameKeys
{
    public const int AesKeyLength = 32;
    public const int NgKeyCount = 101;
    public const int NgKeyLength = 272;
    public const int NgRounds = 17;
    public const int HashLutLength = 256;

    public byte[]? Aes { get; init; }
    public byte[][]? NgKeys { get; init; }
    public uint[][][]? NgDecryptTables { get; init; }
    public byte[]? HashLut { get; init; }
    public uint[]? AwcKey { get; init; }

    /// <summary>
    /// An AES key counts only at exactly 32 bytes, so a shorter or longer array reads as absent and
    /// is replaced in With.
    /// </summary>
    public bool HasAes => Aes is { Length: AesKeyLength };

    public bool HasAwc => AwcKey is { Length: 4 };

    /// <summary>All NG keys, all seventeen rounds of sixteen tables, and the hash lookup table, each at its full length.</summary>
    public bool HasNg =>
        NgKeys is { Length: NgKeyCount }
        && NgKeys.All(k => k is { Length: NgKeyLength })
        && NgDecryptTables is { Length: NgRounds }
        && NgDecryptTables.All(r => r is { Length: 16 } && r.All(t => t is { Length: HashLutLength }))
        && HashLut is { Length: HashLutLength };

    /// <summary>These keys, with whatever they lack taken from <paramref name="other"/>; an NG set that is not
    /// whole takes each part that <paramref name="other"/> has.</summary>
    public GameKeys With(GameKeys other) => new()
    {
        Aes = HasAes ? Aes : other.Aes,
        NgKeys = HasNg ? NgKeys : other.NgKeys ?? NgKeys,
        NgDecryptTables = HasNg ? NgDecryptTables : other.NgDecryptTables ?? NgDecryptTables,
        HashLut = HasNg ? HashLut : other.HashLut ?? HashLut,
        AwcKey = HasAwc ? AwcKey : other.AwcKey,
    };

    /// <summary>
    /// A shared instance with every set null, so HasAes, HasAwc and HasNg are all false on it.
    /// </summary>
    public static GameKeys None { get; } = new();
}
