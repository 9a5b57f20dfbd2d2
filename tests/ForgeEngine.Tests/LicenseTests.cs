using System.Buffers.Binary;
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Forge.Engine.License;

namespace ForgeEngine.Tests;

/// Answers every request with the one response the test gives, and keeps what was asked.
public sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Asked { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken stop)
    {
        // The body is read as the request comes in, so it can still be checked after the call.
        Asked.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(stop)));
        return answer(request);
    }

    public static Handler Json(HttpStatusCode code, string body)
        => new(_ => new HttpResponseMessage(code) { Content = new StringContent(body) });
}

public class LicenseTests
{
    static readonly byte[] Pc = Make.Bytes(32, 11);
    /// <summary>
    /// A fresh P-256 public key in uncompressed form (0x04, X, Y). Its private half is dropped, so
    /// nothing here can sign for it.
    /// </summary>
    static readonly byte[] ServerKey = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportParameters(false) is var p
        ? [4, .. p.Q.X!, .. p.Q.Y!] : [];

    /// A key in the right shape whose signature is zeros: it reads, and never verifies.
    internal static string Shaped(string id, long ends = 0, byte version = 1, int extra = 0)
    {
        var b = new List<byte>();
        b.AddRange("MIOK"u8.ToArray());
        b.Add(version);
        b.Add((byte)Encoding.UTF8.GetByteCount(id));
        b.AddRange(Encoding.UTF8.GetBytes(id));
        var end = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(end, ends);
        b.AddRange(end);
        b.AddRange(new byte[LicenseKey.Sig + extra]);
        return Base64Url.EncodeToString(b.ToArray());
    }

    [Fact]
    public async Task A_refusing_worker_decides_and_silence_removes_after_thirty_days()
    {
        var folder = Make.Temp();
        // The clock is passed in, so the thirty-day limit can be stepped to the second.
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        var worker = Handler.Json(HttpStatusCode.Unauthorized, """{"error":"expired"}""");
        var check = new LeaseCheck(new LeaseClient(new HttpClient(worker), "http://127.0.0.1:9/"), folder, ServerKey, () => now);

        // The key is trimmed before it is sent, as the Authorization header shows.
        var outcome = await check.RunAsync(" " + Shaped("a:1") + " ", Pc, default, Make.Bytes(32, 12), ["look"]);
        Assert.Equal(new LeaseDecision(true, "expired"), outcome.Decision);
        Assert.Equal(WorkerAnswer.Expired, outcome.Answer);
        Assert.Null(outcome.Lease);
        Assert.True(File.Exists(Path.Combine(folder, "lease.json")));
        var (request, body) = Assert.Single(worker.Asked);
        // A base with or without a trailing slash joins to the same /v1/lease address.
        Assert.Equal("http://127.0.0.1:9/v1/lease", request.RequestUri!.ToString());
        Assert.Equal("Bearer " + Shaped("a:1"), request.Headers.Authorization!.ToString());
        using (var json = JsonDocument.Parse(body))
        {
            // The PC id is sent as lowercase hex of its 32 bytes.
            Assert.Equal(Convert.ToHexString(Pc).ToLowerInvariant(), json.RootElement.GetProperty("pc").GetString());
            Assert.Equal("look", json.RootElement.GetProperty("packs")[0].GetString());
        }

        // A refusal without a reason keeps the key until the silence is longer than thirty days.
        var silent = new LeaseCheck(new LeaseClient(new HttpClient(Handler.Json(HttpStatusCode.Forbidden, "{}")), "http://127.0.0.1:9"),
            folder, ServerKey, () => now);
        Assert.Equal(LeaseDecision.Keep, (await silent.RunAsync(Shaped("a:1"), Pc)).Decision);
        now += TimeSpan.FromDays(30);
        Assert.Equal(LeaseDecision.Keep, (await silent.RunAsync(Shaped("a:1"), Pc)).Decision);
        // Exactly thirty days of silence still keeps the key, and one second more removes it.
        now += TimeSpan.FromSeconds(1);
        var late = await silent.RunAsync(Shaped("a:1"), Pc);
        Assert.Equal(new LeaseDecision(true, "no-contact"), late.Decision);
        Assert.Equal(WorkerAnswer.Refused, late.Answer);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}", WorkerAnswer.Unreachable)]
    [InlineData(HttpStatusCode.Unauthorized, "not json", WorkerAnswer.Unreachable)]
    [InlineData(HttpStatusCode.Unauthorized, """{"error":"revoked"}""", WorkerAnswer.Revoked)]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"plan"}""", WorkerAnswer.NoPlan)]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"other"}""", WorkerAnswer.Refused)]
    [InlineData(HttpStatusCode.Forbidden, """{"error":5}""", WorkerAnswer.Refused)]
    [InlineData(HttpStatusCode.Unauthorized, "[]", WorkerAnswer.Refused)]
    public async Task Worker_refusals_map_to_their_answers(HttpStatusCode code, string body, WorkerAnswer answer)
    {
        var check = new LeaseCheck(new LeaseClient(new HttpClient(Handler.Json(code, body)), "http://127.0.0.1:9"), Make.Temp(), ServerKey);
        Assert.Equal(answer, (await check.RunAsync(Shaped("k"), Pc)).Answer);
    }

    [Fact]
    public async Task A_key_that_is_no_key_is_not_sent()
    {
        var worker = Handler.Json(HttpStatusCode.Unauthorized, "{}");
        // "nope" does not read as a key, so nothing is sent and the answer is a refusal.
        var outcome = await new LeaseCheck(new LeaseClient(new HttpClient(worker), "http://127.0.0.1:9"), Make.Temp(), ServerKey).RunAsync("nope", Pc);
        Assert.Empty(worker.Asked);
        Assert.Equal(WorkerAnswer.Refused, outcome.Answer);
        var down = new HttpClient(new Handler(_ => throw new HttpRequestException("down")));
        // A failed transport counts as unreachable, but cancelling the caller's token is passed on
        // as cancellation.
        Assert.Equal(WorkerAnswer.Unreachable, (await new LeaseClient(down, "http://127.0.0.1:9").AskAsync("k", Pc, default, null, null)).Item1);
        using var stop = new CancellationTokenSource();
        stop.Cancel();
        var slow = new HttpClient(new Handler(_ => throw new TaskCanceledException()));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new LeaseClient(slow, "http://127.0.0.1:9").AskAsync("k", Pc, stop.Token, null, null));
    }

    [Fact]
    public void Policy_refusals_win_then_the_end_then_silence()
    {
        var now = DateTimeOffset.UnixEpoch.AddYears(50);
        var first = now.AddDays(-100);
        // Revoked and plan refusals win over the end date, the end date wins over a good answer,
        // and silence is judged last.
        Assert.Equal("revoked", LeasePolicy.Decide(now, null, WorkerAnswer.Revoked, now, first).Why);
        Assert.Equal("plan", LeasePolicy.Decide(now, now.AddDays(-1), WorkerAnswer.NoPlan, now, first).Why);
        Assert.Equal("ended", LeasePolicy.Decide(now, now.AddSeconds(-1), WorkerAnswer.KeyGood, now, first).Why);
        Assert.Equal(LeaseDecision.Keep, LeasePolicy.Decide(now, now.AddDays(1), WorkerAnswer.KeyGood, null, first));
        // With no contact recorded, a first use 100 days back is past the thirty days.
        Assert.Equal("no-contact", LeasePolicy.Decide(now, null, WorkerAnswer.Unreachable, null, first).Why);
        Assert.Equal(LeaseDecision.Keep, LeasePolicy.Decide(now, null, WorkerAnswer.Unreachable, now.AddDays(-30), first));
    }

    [Fact]
    public void Lease_read_takes_only_the_exact_shape()
    {
        byte[] Lease(byte version, int extra)
        {
            // Layout: "MIOL", version at 4, id length at 5, end at 16, PC id at 24, then the id
            // after the head, then the signature.
            var b = new byte[Forge.Engine.License.Lease.Head + 2 + Forge.Engine.License.Lease.Sig + extra];
            "MIOL"u8.CopyTo(b);
            b[4] = version;
            b[5] = 2;
            BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(16), 99);
            Pc.CopyTo(b, 24);
            b[Forge.Engine.License.Lease.Head] = (byte)'i';
            b[Forge.Engine.License.Lease.Head + 1] = (byte)'d';
            return b;
        }
        var good = Forge.Engine.License.Lease.Read(Lease(1, 0));
        Assert.Equal(("id", 99L), (good!.Id, good.Ends));
        Assert.Null(Forge.Engine.License.Lease.Read(Lease(3, 0)));
        // A newer version, one byte too many, or a cut-short buffer all read as no lease.
        Assert.Null(Forge.Engine.License.Lease.Read(Lease(1, 1)));
        Assert.Null(Forge.Engine.License.Lease.Read(Lease(1, 0)[..40]));
        // A zero signature never verifies.
        Assert.False(Forge.Engine.License.Lease.Signed(Lease(1, 0), ServerKey));
    }

    [Fact]
    public void License_key_read_rejects_text_that_is_no_key()
    {
        var key = LicenseKey.Read(Shaped("a:7", 1_900_000_000));
        Assert.Equal("a:7", key!.Id);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_900_000_000), key.Ends);
        // An end of 0 reads as no end.
        Assert.Null(LicenseKey.Read(Shaped("a:7"))!.Ends);
        Assert.Null(LicenseKey.Read(null));
        Assert.Null(LicenseKey.Read("not a key!"));
        Assert.Null(LicenseKey.Read(Shaped("a:7", version: 2)));
        Assert.Null(LicenseKey.Read(Shaped("a:7", extra: 1)));
        // An empty id is no key.
        Assert.Null(LicenseKey.Read(Shaped("")));
        // Checked against a key, a signature that does not verify is no key either.
        Assert.Null(LicenseKey.Read(Shaped("a:7"), ServerKey));
    }

    [Fact]
    public void Switch_state_counts_what_was_written()
    {
        // State that cannot be parsed counts as written, and JSON that is not an object counts as
        // nothing.
        Assert.True(SwitchStateProbe.HasMio("{"));
        Assert.False(SwitchStateProbe.HasMio("[]"));
        // Files outside the plugin folder and empty choices do not count. A file under the plugin
        // folder, game settings, a pending choice, or a preset set to true does.
        Assert.False(SwitchStateProbe.HasMio("""{"written":{"other.txt":1},"copied":{},"choices":{"look":""}}"""));
        Assert.True(SwitchStateProbe.HasMio("""{"written":{"plugins/mioforge-reshade/a.fx":1}}"""));
        Assert.True(SwitchStateProbe.HasMio("""{"gameSettings":"on"}"""));
        Assert.True(SwitchStateProbe.HasMio("""{"pending":{"choices":{"reshade":{"pack":"x"}}}}"""));
        Assert.True(SwitchStateProbe.HasMio("""{"choices":{"presets":{"a":false,"b":true}}}"""));
    }
}
