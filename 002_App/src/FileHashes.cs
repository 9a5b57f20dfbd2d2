using System.Collections.Concurrent;

namespace App;

/// <summary>
/// The SHA-256 of a file, kept per path while its length and write time stand, so a large file
/// asked for again is not read again.
/// </summary>
internal sealed class FileHashes
{
    private readonly ConcurrentDictionary<string, (long Length, DateTime Written, string Sha256)> known =
        new(StringComparer.OrdinalIgnoreCase);

    public string Of(string path)
    {
        var info = new FileInfo(path);
        if (known.TryGetValue(path, out var k) && k.Length == info.Length && k.Written == info.LastWriteTimeUtc)
            return k.Sha256;
        string sha = CommandRunner.Sha256(path);
        known[path] = (info.Length, info.LastWriteTimeUtc, sha);
        return sha;
    }
}
