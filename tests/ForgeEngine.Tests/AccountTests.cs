using System.Net;
using System.Text.Json;
using Forge.Engine.Account;
using Forge.Engine.License;

namespace ForgeEngine.Tests;

/// A secret kept in memory, for the vault and the key.
sealed class Secret(string value = "") : ISecretFile
{
    /// <summary>
    /// A public field, so tests can plant a stored value and read back what was saved.
    /// </summary>
    public string Value = value;
    public string Load() => Value;
    public void Save(string value) => Value = value;
}

/// The sign-in service as the account code describes its replies; each path answers what the
/// test sets for it, and nothing else is served.
sealed class SignIn
{
    public readonly Dictionary<string, (HttpStatusCode Code, string Body)> Replies = new();
    public readonly List<(string Path, string? Bearer, string Body)> Asked = [];

    /// <summary>
    /// Every request is logged before it is answered. A path with no reply set gets 404 with an
    /// empty body, so the port is never contacted.
    /// </summary>
    public AccountClient Client(string guid = "", string board = "") => new(new HttpClient(new Handler(r =>
    {
        Asked.Add((r.RequestUri!.AbsolutePath, r.Headers.Authorization?.Parameter, r.Content!.ReadAsStringAsync().Result));
        var (code, body) = Replies.TryGetValue(r.RequestUri.AbsolutePath, out var reply) ? reply : (HttpStatusCode.NotFound, "");
        return new HttpResponseMessage(code) { Content = new StringContent(body) };
    })), "http://127.0.0.1:9/", guid, board);
}

public class AccountTests
{
    [Fact]
    public async Task Link_start_takes_a_url_only_under_its_own_root()
    {
        var server = new SignIn();
        server.Replies["/v1/link"] = (HttpStatusCode.OK, """{"secret":"s","code":"1234","url":"http://127.0.0.1:9/link?c=1","every":99}""");
        var start = await server.Client("guid", "board").StartAsync("pc", [0xAB]);
        // The reply's every of 99 does not reach the result, which holds 30 and 600.
        Assert.Equal(new LinkStart("s", "1234", "http://127.0.0.1:9/link?c=1", 30, 600), start);
        using (var sent = JsonDocument.Parse(server.Asked[0].Body))
            Assert.Equal(("ab", "guid", "board"), (sent.RootElement.GetProperty("pc").GetString(),
                sent.RootElement.GetProperty("guid").GetString(), sent.RootElement.GetProperty("board").GetString()));

        // A URL on another host, or a reply that is not JSON, gives no start.
        server.Replies["/v1/link"] = (HttpStatusCode.OK, """{"secret":"s","code":"1234","url":"http://127.0.0.2/link?c=1"}""");
        Assert.Null(await server.Client().StartAsync("pc", [1]));
        server.Replies["/v1/link"] = (HttpStatusCode.OK, "not json");
        Assert.Null(await server.Client().StartAsync("pc", [1]));
    }

    /// <summary>
    /// 202 means waiting, and 200 needs both token and device. A 410 carries its reason, and only
    /// pc-wait carries until; other status codes read as unreachable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Accepted, "", LinkState.Waiting)]
    [InlineData(HttpStatusCode.OK, """{"token":"t","device":"d"}""", LinkState.Done)]
    [InlineData(HttpStatusCode.OK, """{"token":"t"}""", LinkState.Unreachable)]
    [InlineData(HttpStatusCode.Gone, """{"error":"pc-wait","until":77}""", LinkState.PcWait)]
    [InlineData(HttpStatusCode.Gone, """{"error":"denied"}""", LinkState.Denied)]
    [InlineData(HttpStatusCode.Gone, "{}", LinkState.Expired)]
    [InlineData(HttpStatusCode.InternalServerError, "{}", LinkState.Unreachable)]
    public async Task Poll_maps_each_reply(HttpStatusCode code, string body, LinkState state)
    {
        var server = new SignIn();
        server.Replies["/v1/link/poll"] = (code, body);
        var answer = await server.Client().PollAsync("s");
        Assert.Equal(state, answer.State);
        // Until is 0 for every state but PcWait.
        Assert.Equal(state == LinkState.PcWait ? 77 : 0, answer.Until);
    }

    /// <summary>
    /// A pro plan whose key does not read, or an unknown plan, reads as unreachable. A 401 carries
    /// its reason, and an empty 401 means signed out.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"plan":"free","email":"e@x"}""", TokenState.Free)]
    [InlineData(HttpStatusCode.OK, """{"plan":"pro","key":"no key","email":"e@x"}""", TokenState.Unreachable)]
    [InlineData(HttpStatusCode.OK, """{"plan":"gold"}""", TokenState.Unreachable)]
    [InlineData(HttpStatusCode.Unauthorized, """{"error":"replaced"}""", TokenState.Replaced)]
    [InlineData(HttpStatusCode.Unauthorized, """{"error":"stopped"}""", TokenState.Stopped)]
    [InlineData(HttpStatusCode.Unauthorized, "", TokenState.SignedOut)]
    [InlineData(HttpStatusCode.BadGateway, "", TokenState.Unreachable)]
    public async Task Token_maps_plans_and_refusals(HttpStatusCode code, string body, TokenState state)
    {
        var server = new SignIn();
        server.Replies["/v1/token"] = (code, body);
        var answer = await server.Client().TokenAsync("bearer");
        Assert.Equal(state, answer.State);
        // No case here yields a key, and the bearer is sent as given.
        Assert.Null(answer.Key);
        Assert.Equal("bearer", server.Asked[0].Bearer);
    }

    [Fact]
    public async Task A_session_links_refreshes_and_signs_out()
    {
        var server = new SignIn();
        var vault = new Secret();
        var key = new Secret("typed-in key");
        var session = new AccountSession(server.Client(), vault, key);
        // With no link begun, a poll reports expired.
        Assert.Equal(new LinkResult("expired"), await session.PollAsync());

        server.Replies["/v1/link"] = (HttpStatusCode.OK, """{"secret":"s","code":"1","url":"http://127.0.0.1:9/link?c=1"}""");
        server.Replies["/v1/link/poll"] = (HttpStatusCode.Accepted, "");
        await session.BeginAsync("pc", [1]);
        Assert.Equal(new LinkResult("wait"), await session.PollAsync());
        server.Replies["/v1/link/poll"] = (HttpStatusCode.OK, """{"token":"t","device":"d","email":"a@x"}""");
        server.Replies["/v1/token"] = (HttpStatusCode.OK, """{"plan":"free","email":"b@x"}""");
        // Finishing the link also fetches the token. The status keeps the poll's email over the
        // token's, and takes the plan from the token.
        Assert.Equal(new LinkResult("done"), await session.PollAsync());
        Assert.Equal(new AccountStatus(true, "a@x", "free", ""), session.Status());
        Assert.Equal("t", server.Asked.Last().Bearer);

        // A key the user typed in is not the account's: signing out leaves it.
        server.Replies["/v1/signout"] = (HttpStatusCode.OK, "{}");
        await session.SignOutAsync();
        Assert.Equal("", vault.Value);
        Assert.Equal("typed-in key", key.Value);
        Assert.Equal(new AccountStatus(false, "", "", ""), session.Status());
        Assert.Equal("/v1/signout", server.Asked.Last().Path);
    }

    [Fact]
    public async Task A_replaced_session_is_cleared_with_its_reason()
    {
        var server = new SignIn();
        var vault = new Secret("""{"token":"t","device":"d","email":"a@x"}""");
        var session = new AccountSession(server.Client(), vault, new Secret());
        server.Replies["/v1/token"] = (HttpStatusCode.BadGateway, "");
        await session.RefreshAsync();
        // A gateway error keeps the session signed in, with no plan.
        Assert.Equal(new AccountStatus(true, "a@x", "", ""), session.Status());
        server.Replies["/v1/token"] = (HttpStatusCode.Unauthorized, """{"error":"replaced"}""");
        await session.RefreshAsync();
        Assert.Equal("", vault.Value);
        // A replaced token clears the vault, and the reason stays in the status.
        Assert.Equal(new AccountStatus(false, "", "", "replaced"), session.Status());
    }

    [Fact]
    public async Task Export_takes_only_a_lowercase_sha256()
    {
        var server = new SignIn();
        var vault = new Secret();
        var session = new AccountSession(server.Client(), vault, new Secret());
        static byte[] Page(string json) => System.Text.Encoding.UTF8.GetBytes(json);
        var hash = new string('a', 64);
        // Being signed out is checked before the hash.
        Assert.Equal("""{"error":"signed-out"}""", await session.ExportAsync(Page($$"""{"hash":"{{hash}}"}""")));
        vault.Value = """{"token":"t","device":"d","email":""}""";
        // Upper case, a short hash and a page that is no object are all refused as hash. An empty
        // page gives offline instead.
        Assert.Equal("""{"error":"hash"}""", await session.ExportAsync(Page($$"""{"hash":"{{hash.ToUpperInvariant()}}"}""")));
        Assert.Equal("""{"error":"hash"}""", await session.ExportAsync(Page("""{"hash":"abc"}""")));
        Assert.Equal("""{"error":"hash"}""", await session.ExportAsync(Page("[]")));
        Assert.Equal("""{"error":"offline"}""", await session.ExportAsync([]));

        server.Replies["/v1/export"] = (HttpStatusCode.OK, """{"data":1}""");
        Assert.Equal("""{"data":1}""", await session.ExportAsync(Page($$"""{"hash":"{{hash}}"}""")));
        // The service's reply is returned as it came, and only the hash object is sent.
        Assert.Equal($$"""{"hash":"{{hash}}"}""", server.Asked.Last().Body);
    }

    [Fact]
    public void An_expired_account_key_is_cleared_and_another_stays()
    {
        var key = new Secret("typed-in key");
        var session = new AccountSession(new SignIn().Client(), new Secret(), key);
        // A key without the account's shape stays, whatever the answer.
        session.AfterCheck(WorkerAnswer.Expired);
        Assert.Equal("typed-in key", key.Value);
        key.Value = LicenseTests.Shaped(AccountSession.Prefix + "7");
        // An account-shaped key outlasts an unreachable worker and is cleared once it is revoked.
        session.AfterCheck(WorkerAnswer.Unreachable);
        Assert.NotEqual("", key.Value);
        session.AfterCheck(WorkerAnswer.Revoked);
        Assert.Equal("", key.Value);
    }
}
