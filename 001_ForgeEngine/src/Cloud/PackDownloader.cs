using System.Net.Http;
using System.Net.Http.Headers;

namespace Forge.Engine.Cloud;

/// <summary>Thrown with text written for the user rather than for a log.</summary>
public sealed class PackDownloadException(string message) : Exception(message);

/// <summary>
/// Downloads content-addressed <see cref="PackEntry">pack entries</see>.
/// </summary>
/// <remarks>
/// A file is fetched in parts of <see cref="PartSize"/>, each a ranged request of its own, and
/// is checked against its SHA-256 address before it takes its final name. A part that stops
/// mid-way keeps what arrived.
/// </remarks>
public sealed class PackDownloader(HttpClient http, string baseUrl, string store, Func<bool> gameRunning,
    long partSize = PackDownloader.PartSize)
{
    /// <summary>How many bytes one request asks for.</summary>
    public const long PartSize = 128L << 20;

    /// <summary>
    /// Three attempts per part in total, with waits of 3 and then 6 seconds between them.
    /// </summary>
    private const int Tries = 3;
    /// <summary>
    /// A single lock shared by every address, so fetches of different packs also run one after
    /// another.
    /// </summary>
    private readonly SemaphoreSlim one = new(1, 1);

    /// <summary>The licence key sent to the server; a download without one is refused.</summary>
    public string? Key { get; set; }
    /// <summary>How many bytes of the current file are on disk, and out of how many. (0, 0) when idle.</summary>
    public (long Done, long Of) Progress { get; private set; }

    /// <summary>The store path for a pinned content address.</summary>
    public string PathOf(string sha256) => Path.Combine(store, sha256);

    /// <summary>
    /// The content already on disk, as its address and size. Only files named by a
    /// 64-character hex address count.
    /// </summary>
    public IReadOnlyList<(string Sha256, long Size)> Kept()
    {
        if (!Directory.Exists(store)) return Array.Empty<(string, long)>();
        return Directory.EnumerateFiles(store)
            .Select(f => new FileInfo(f))
            .Where(f => f.Name.Length == 64 && f.Name.All(Uri.IsHexDigit))
            .Select(f => (f.Name.ToLowerInvariant(), f.Length))
            .ToList();
    }

    /// <summary>
    /// Deletes named content, and says how many bytes came back. Nothing else in the store is
    /// touched.
    /// </summary>
    public long Drop(IEnumerable<string> shas)
    {
        long gone = 0;
        foreach (var sha in shas)
        {
            // A name that is not an address could match nothing, so it is never allowed
            // through to a delete.
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) continue;
            var f = new FileInfo(PathOf(sha.ToLowerInvariant()));
            if (!f.Exists) continue;
            var n = f.Length;
            try { f.Delete(); gone += n; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return gone;
    }

    /// <summary>Downloads the content at <paramref name="sha256"/> unless it is already on disk, and returns its path.</summary>
    public async Task<string> FetchAsync(string sha256, long size, CancellationToken stop = default)
    {
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) throw new ArgumentException(nameof(sha256));
        var final = PathOf(sha256);

        // One fetch into a store: a part in progress is written by this method, so a second one
        // for the same address would append to it at once and the two parts would be joined into
        // one that SHA-256 rejects. Holding is what turns a duplicate into a read of the finished file.
        await one.WaitAsync(stop);
        try
        {
            // An existing file is trusted by its length alone; it is not hashed again here.
            if (System.IO.File.Exists(final) && new FileInfo(final).Length == size) return final;
            if (gameRunning()) throw new PackDownloadException("FiveM を閉じてからもう一度試してください。ゲームの起動中はダウンロードしません。");
            if (string.IsNullOrEmpty(Key)) throw new PackDownloadException("このパックのダウンロードにはライセンスキーが要ります。");

            Directory.CreateDirectory(store);
            var part = final + ".part";
            // The part count rounds up: with 128 MiB parts, 300 MiB gives 3 parts. A size of 0
            // gives no parts and hashes an empty file.
            var parts = (size + partSize - 1) / partSize;

            try
            {
                await using (var file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    // Only whole parts are kept, so reopening picks up after the last one that
                    // was complete.
                    var n = Math.Min(file.Length / partSize, parts);
                    // This drops a trailing partial part. For example, 200 MiB on disk gives n =
                    // 1, and the file is cut back to 128 MiB.
                    file.SetLength(n * partSize);
                    file.Position = file.Length;
                    Progress = (file.Length, size);

                    for (; n < parts; n++)
                        await PartAsync(file, sha256, n, Math.Min(partSize, size - n * partSize), size, stop);
                }

                // The whole file is checked against its address before it takes its final name.
                await using (var f = File.OpenRead(part))
                {
                    var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(f, stop));
                    if (!hash.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        f.Close();
                        File.Delete(part);
                        throw new PackDownloadException("ダウンロードしたファイルが壊れていました。もう一度試してください。");
                    }
                }
            }
            catch when (stop.IsCancellationRequested)
            {
                // A cancelled fetch leaves no part behind.
                TryDelete(part);
                throw new OperationCanceledException(stop);
            }

            // Overwrite replaces any final file whose length did not match.
            File.Move(part, final, overwrite: true);
            return final;
        }
        finally
        {
            // An idle store reads as nothing being fetched.
            Progress = (0, 0);
            one.Release();
        }
    }

    /// <summary>
    /// Appends one part, asking for exactly the bytes it still lacks, and retries a failed
    /// request from where it stopped.
    /// </summary>
    private async Task PartAsync(FileStream file, string sha256, long n, long want, long size, CancellationToken stop)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var at = n * partSize;
                // Bytes of this part already written, including any from a failed earlier attempt.
                // This is what lets a retry resume mid-part.
                var got = file.Length - at;
                if (got >= want) return;

                file.Position = at + got;
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{baseUrl}/v1/pack/{sha256}?gamefile=1&start={at + got}&end={at + want - 1}");
                req.Headers.Add("x-license-key", Key!);
                req.Headers.Range = new RangeHeaderValue(at + got, at + want - 1);

                using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stop);
                // A non-success status throws HttpRequestException, which the filter below
                // retries.
                res.EnsureSuccessStatusCode();

                var off = at + got;
                await using var src = await res.Content.ReadAsStreamAsync(stop);
                var buf = new byte[64 * 1024];
                for (int k; (k = await src.ReadAsync(buf, stop)) > 0; )
                {
                    await file.WriteAsync(buf.AsMemory(0, k), stop);
                    off += k;
                    Progress = (off, size);
                }
                await file.FlushAsync(stop);
                return;
            }
            catch (Exception e) when (e is not PackDownloadException
                && e is HttpRequestException or IOException or OperationCanceledException)
            {
                // A cancel is passed up unchanged rather than retried or wrapped.
                if (stop.IsCancellationRequested) throw;
                if (attempt == Tries - 1)
                    throw new PackDownloadException($"パックのダウンロードに失敗しました。{e.Message}");

                // The delay takes the token, so a cancel during the wait also ends the fetch.
                await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), stop);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>One file of a pack: where it goes, what it is, how big.</summary>
public sealed record PackEntry(string Path, string Sha256, long Size);

/// <summary>A pack's files, in the order the server listed them.</summary>
public sealed record PackListed(string? Version, IReadOnlyDictionary<string, PackEntry> Files);
