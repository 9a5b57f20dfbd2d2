using System.Net;
using System.Security.Cryptography;
using System.Text;
using Forge.Engine.Cloud;

namespace ForgeEngine.Tests;

/// A signer the tests make: pack lists and UI sets are signed for integrity, not licence.
sealed class Signer
{
    /// <summary>
    /// A new key per instance, so another Signer's public key never verifies this one's output.
    /// </summary>
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Uncompressed point: 0x04 then X and Y, 65 bytes for P-256.
    /// </summary>
    public byte[] Public => key.ExportParameters(false) is var p ? [4, .. p.Q.X!, .. p.Q.Y!] : [];

    public byte[] Sign(string body, string magic = "MIOI", byte version = 1)
    {
        // Frame: four ASCII magic bytes, a version byte, three zero bytes, then the body, which
        // starts at offset 8.
        byte[] framed = [.. Encoding.ASCII.GetBytes(magic), version, 0, 0, 0, .. Encoding.UTF8.GetBytes(body)];
        // The signature is appended as fixed-width r||s, 64 bytes for P-256.
        return [.. framed, .. key.SignData(framed, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)];
    }
}

public class PackTests
{
    static readonly string ShaA = new('a', 64), ShaB = new('b', 64), ShaC = new('c', 64);

    /// <summary>
    /// Pack "look" gets the serial as its version. pin is spliced in after the serial, and extra is
    /// appended to the packs array.
    /// </summary>
    static string List(long serial, string sha = "", string extra = "", string pin = "")
        => $$"""{"version":1,"serial":{{serial}}{{pin}},"packs":[{"id":"look","version":"{{serial}}","files":[{"path":"fx/a.fx","sha256":"{{(sha.Length > 0 ? sha : ShaA)}}","size":3}]}{{extra}}]}""";

    static PackList Parsed(string json) => PackList.Parse(Encoding.UTF8.GetBytes(json))!;

    [Fact]
    public void A_list_is_taken_whole_or_not_at_all()
    {
        var list = Parsed(List(4, pin: $$""","reshade":{"sha256":"{{ShaC}}"}"""));
        Assert.Equal((4L, ShaC, null), (list.Serial, list.ReshadeSha, list.AddonSha));
        Assert.Equal(new PackEntry("fx/a.fx", ShaA, 3), list.Find("look", "fx/a.fx"));
        Assert.False(list.HasPrivate);
        Assert.True(Parsed(List(4, extra: """,{"id":"mine","private":true,"files":[]}""")).HasPrivate);

        // Refused: a path leaving its folder, a repeated pack id, upper-case hex, a negative
        // serial, version 2, and cut-off JSON.
        Assert.Null(PackList.Parse(Encoding.UTF8.GetBytes(List(4, extra: """,{"id":"bad","files":[{"path":"../x","sha256":"aa","size":1}]}"""))));
        Assert.Null(PackList.Parse(Encoding.UTF8.GetBytes(List(4, extra: """,{"id":"look","files":[]}"""))));
        Assert.Null(PackList.Parse(Encoding.UTF8.GetBytes(List(4, sha: ShaA.ToUpperInvariant()))));
        Assert.Null(PackList.Parse(Encoding.UTF8.GetBytes(List(-1))));
        Assert.Null(PackList.Parse(Encoding.UTF8.GetBytes("""{"version":2,"packs":[]}""")));
        Assert.Null(PackList.Parse("{"u8.ToArray()));
    }

    [Fact]
    public void A_signed_index_opens_only_under_its_key_and_frame()
    {
        var signer = new Signer();
        Assert.Equal("{}"u8.ToArray(), SignedIndex.Open(signer.Sign("{}"), signer.Public));
        Assert.Null(SignedIndex.Open(signer.Sign("{}"), new Signer().Public));
        Assert.Null(SignedIndex.Open(signer.Sign("{}", "MIOL"), signer.Public));
        Assert.Null(SignedIndex.Open(signer.Sign("{}", version: 2), signer.Public));
        var flipped = signer.Sign("{}");
        // Offset 8 is the first body byte, so the signature no longer matches.
        flipped[8] ^= 1;
        Assert.Null(SignedIndex.Open(flipped, signer.Public));
        // One byte short of a full point.
        Assert.Null(SignedIndex.Open(signer.Sign("{}"), signer.Public[..64]));

        Assert.Equal(signer.Public, SignedIndex.PublicKey($$"""{"p256":"{{Convert.ToHexString(signer.Public)}}"}"""));
        // A point prefix with no coordinates.
        Assert.Null(SignedIndex.PublicKey("""{"p256":"04"}"""));
        Assert.Null(SignedIndex.PublicKey(null));
    }

    [Fact]
    public void The_store_takes_a_newer_list_and_refuses_the_rest()
    {
        var signer = new Signer();
        var folder = Make.Temp();
        var pin = $$""","reshade":{"sha256":"{{ShaC}}"}""";
        var carried = Parsed(List(1, pin: pin));
        var store = new PackIndexStore(carried, folder, signer.Public, new Version(2, 1));

        // Serial 3 replaces 1. A lower serial, or a list from another key, is refused afterwards.
        Assert.NotNull(store.Offer(signer.Sign(List(3, ShaB, pin: pin))));
        Assert.Equal(3, store.Active.Serial);
        Assert.Null(store.Offer(signer.Sign(List(2, pin: pin))));
        Assert.Null(store.Offer(new Signer().Sign(List(9, pin: pin))));
        // Refusal reasons: "old" unless the serial rises above 3, "app" when minApp exceeds 2.1
        // (2.1 itself passes), and "reshade" when the pin is absent.
        Assert.Equal("old", store.Refuse(Parsed(List(3, pin: pin))));
        Assert.Equal("app", store.Refuse(Parsed(List(5, pin: pin + ""","minApp":"2.1.1" """))));
        Assert.Null(store.Refuse(Parsed(List(5, pin: pin + ""","minApp":"2.1" """))));
        Assert.Equal("reshade", store.Refuse(Parsed(List(5))));

        // A file named by the carried list is still found by its hash.
        Assert.Equal(ShaB, store.Find("look", "fx/a.fx")!.Sha256);
        // Lookup by hash ignores case and still finds the entry from the carried list.
        Assert.Equal(ShaA, store.Find("look", "fx/a.fx", ShaA.ToUpperInvariant())!.Sha256);
        Assert.Null(store.Find("look", "fx/a.fx", ShaC));
        Assert.True(store.Carries("look", new PackEntry("fx/a.fx", ShaA, 3)));

        // The taken list is stored, and read again by the next store, unless private packs are carried.
        Assert.Equal(3, new PackIndexStore(carried, folder, signer.Public, new Version(2, 1)).Active.Serial);
        var mine = Parsed(List(1, pin: pin, extra: """,{"id":"mine","private":true,"files":[]}"""));
        // With private packs carried, the stored list is not used and every offer is refused.
        var held = new PackIndexStore(mine, folder, signer.Public, new Version(2, 1));
        Assert.Equal(1, held.Active.Serial);
        Assert.Equal("private", held.Refuse(Parsed(List(9, pin: pin))));
        // A stored list the app is now too old for is dropped.
        File.WriteAllBytes(Path.Combine(folder, "index.bin"), signer.Sign(List(4, pin: pin + ""","minApp":"3.0" """)));
        Assert.Equal(1, new PackIndexStore(carried, folder, signer.Public, new Version(2, 1)).Active.Serial);
        Assert.False(File.Exists(Path.Combine(folder, "index.bin")));
    }

    [Fact]
    public async Task Refresh_asks_with_the_key_and_reports_what_changed()
    {
        var signer = new Signer();
        var now = DateTimeOffset.UnixEpoch;
        // The clock is pinned, so the ten-minute wait never passes on its own.
        var store = new PackIndexStore(Parsed(List(1)), Make.Temp(), signer.Public, new Version(1, 0), () => now);
        var server = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(signer.Sign(List(2, ShaB))) });
        var http = new HttpClient(server);

        // A blank key sends nothing and keeps serial 1.
        Assert.Equal(new PackRefresh(1, [], false), await store.RefreshAsync(http, "http://127.0.0.1:9/", " "));
        Assert.Empty(server.Asked);
        var refresh = await store.RefreshAsync(http, "http://127.0.0.1:9/", "key");
        Assert.Equal((2L, true), (refresh.Serial, refresh.Answered));
        Assert.Equal(["look"], refresh.Changed);
        // "v1/index" is joined to the base, with or without a trailing slash.
        Assert.Equal("http://127.0.0.1:9/v1/index", server.Asked[0].Request.RequestUri!.ToString());
        Assert.Equal("Bearer key", server.Asked[0].Request.Headers.Authorization!.ToString());
        // The next ask waits ten minutes unless forced.
        Assert.False((await store.RefreshAsync(http, "http://127.0.0.1:9", "key")).Answered);
        Assert.True((await store.RefreshAsync(http, "http://127.0.0.1:9", "key", force: true)).Answered);
        Assert.Equal(2, server.Asked.Count);
    }

    [Fact]
    public async Task The_downloader_serves_what_it_has_and_asks_for_nothing_without_a_key()
    {
        var store = Make.Temp();
        var body = "abc"u8.ToArray();
        var sha = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        var server = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        var running = false;
        var downloads = new PackDownloader(new HttpClient(server), "http://127.0.0.1:9", store, () => running);

        // None of these three calls reaches the server.
        await Assert.ThrowsAsync<PackDownloadException>(() => downloads.FetchAsync(sha, 3));
        running = true;
        downloads.Key = "key";
        await Assert.ThrowsAsync<PackDownloadException>(() => downloads.FetchAsync(sha, 3));
        // Only a hex digest is accepted as a name.
        await Assert.ThrowsAsync<ArgumentException>(() => downloads.FetchAsync("x", 3));
        Assert.Empty(server.Asked);

        File.WriteAllBytes(Path.Combine(store, sha), body);
        // A file not named by a digest is ignored by Kept and left in place by Drop.
        File.WriteAllBytes(Path.Combine(store, "notes.txt"), body);
        Assert.Equal(Path.Combine(store, sha), await downloads.FetchAsync(sha, 3));
        Assert.Empty(server.Asked);
        Assert.Equal([(sha, 3L)], downloads.Kept());
        Assert.Equal((0L, 0L), downloads.Progress);

        // Names match regardless of case. The 3 equals the size of the one kept file.
        Assert.Equal(3, downloads.Drop([sha.ToUpperInvariant(), "notes.txt", ShaA]));
        Assert.Empty(downloads.Kept());
        Assert.True(File.Exists(Path.Combine(store, "notes.txt")));
    }

    [Fact]
    public void Jobs_cancel_one_or_all_and_end()
    {
        var jobs = new Jobs();
        var a = jobs.TokenOf("a-1");
        var b = jobs.TokenOf("b");
        // An id of this form gets a token that can never be cancelled.
        Assert.False(jobs.TokenOf("not an id!").CanBeCanceled);
        jobs.Cancel("a-1");
        Assert.True(a.IsCancellationRequested);
        Assert.False(b.IsCancellationRequested);
        // "*" cancels every job.
        jobs.Cancel("*");
        Assert.True(b.IsCancellationRequested);
        // End forgets a-1, so asking again gives a fresh token.
        jobs.End("a-1");
        Assert.Equal(1, jobs.Count);
        Assert.False(jobs.TokenOf("a-1").IsCancellationRequested);
    }

    [Fact]
    public async Task A_copy_lands_in_its_part_file_and_a_cancel_leaves_none()
    {
        var dir = Make.Temp();
        var from = Path.Combine(dir, "from.bin");
        File.WriteAllBytes(from, Make.Bytes(5000));
        Assert.Equal(5000, await FileCopy.ToPartAsync(from, Path.Combine(dir, "to.part")));
        Assert.Equal(Make.Bytes(5000), File.ReadAllBytes(Path.Combine(dir, "to.part")));

        using var stop = new CancellationTokenSource();
        stop.Cancel();
        // A token cancelled up front leaves no part file behind.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FileCopy.ToPartAsync(from, Path.Combine(dir, "gone.part"), stop.Token));
        Assert.False(File.Exists(Path.Combine(dir, "gone.part")));
        await Assert.ThrowsAsync<FileNotFoundException>(() => FileCopy.ToPartAsync(Path.Combine(dir, "none"), Path.Combine(dir, "x.part")));
    }
}
