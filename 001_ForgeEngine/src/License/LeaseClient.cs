using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Forge.Engine.License;

/// Asks. Never decides. A 200 is KeyGood; a 401 or 403 says why, and every other
/// status is Unreachable.
public sealed class LeaseClient(HttpClient http, string baseUrl)
{
    readonly string root = baseUrl.TrimEnd('/');

    async Task<WorkerAnswer> CheckAsync(string key, CancellationToken stop)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, root + "/v1/check");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var r = await http.SendAsync(req, stop);
        // Only 200 unlocks; everything else goes through RefusalAsync.
        return r.StatusCode is HttpStatusCode.OK ? WorkerAnswer.KeyGood : await RefusalAsync(r, stop);
    }

    /// Asks the worker for this machine's lease. A 200 is KeyGood with the body as the lease; a
    /// transport failure is Unreachable, and a cancel is passed up.
    public async Task<(WorkerAnswer, byte[]? lease)> AskAsync(string key, byte[] pc, CancellationToken stop, byte[]? wrap,
        IReadOnlyList<string>? packs)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, root + "/v1/lease");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            req.Content = new StringContent(JsonSerializer.Serialize(new { pc = Hex(pc), wrap = wrap is null ? null : Hex(wrap), packs }),
                System.Text.Encoding.UTF8, "application/json");
            using var r = await http.SendAsync(req, stop);
            return r.StatusCode is HttpStatusCode.OK
                ? (WorkerAnswer.KeyGood, await r.Content.ReadAsByteArrayAsync(stop))
                : (await RefusalAsync(r, stop), null);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException && !stop.IsCancellationRequested)
        {
            return (WorkerAnswer.Unreachable, null);
        }
    }

    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// The worker says why in the body of every 401 and 403. A body we can't read is
    /// Unreachable, one without a reason is Refused — never an unlock.
    static async Task<WorkerAnswer> RefusalAsync(HttpResponseMessage r, CancellationToken stop)
    {
        // Other statuses, such as 500 or a redirect, are Unreachable, not a refusal.
        if (r.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)) return WorkerAnswer.Unreachable;
        try
        {
            using var d = JsonDocument.Parse(await r.Content.ReadAsByteArrayAsync(stop));
            // An unknown reason maps to Refused; a non-string error, or a body that is no object,
            // makes the reads throw InvalidOperationException, also Refused.
            return d.RootElement.TryGetProperty("error", out var e) ? e.GetString() switch
            { "expired" => WorkerAnswer.Expired, "revoked" => WorkerAnswer.Revoked, "plan" => WorkerAnswer.NoPlan,
              _ => WorkerAnswer.Refused } : WorkerAnswer.Refused;
        }
        catch (JsonException) { return WorkerAnswer.Unreachable; }
        catch (InvalidOperationException) { return WorkerAnswer.Refused; }
    }
}
