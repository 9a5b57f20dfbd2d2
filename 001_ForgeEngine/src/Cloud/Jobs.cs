using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace Forge.Engine.Cloud;

/// <summary>
/// Per-job cancellation, keyed by request id.
/// </summary>
/// <remarks>
/// Ids arrive from the caller, so only a short form of letters, digits and dashes is accepted.
/// </remarks>
public sealed partial class Jobs
{
    private readonly ConcurrentDictionary<string, CancellationTokenSource> all = new();

    public static bool IsId(string? id) => id is not null && Id().IsMatch(id);

    [GeneratedRegex("^[A-Za-z0-9-]{1,64}$")]
    private static partial Regex Id();

    /// <summary>The token for <paramref name="id"/>, or a never-fired one when the id is unusable.</summary>
    public CancellationToken TokenOf(string id)
        => IsId(id) ? all.GetOrAdd(id, _ => new CancellationTokenSource()).Token : default;

    /// <summary>
    /// Cancels <paramref name="id"/>, or every job when it is <c>*</c>.
    /// </summary>
    public void Cancel(string id)
    {
        if (id == "*")
        {
            // Sources are cancelled but not removed, so tokens fetched later for these ids come
            // back already cancelled.
            foreach (var job in all.Values)
                Stop(job);
        }
        else if (IsId(id)) Stop(all.GetOrAdd(id, _ => new CancellationTokenSource()));
    }

    /// <summary>A source that End disposed meanwhile belongs to a job that is over, so there is nothing to cancel.</summary>
    private static void Stop(CancellationTokenSource job)
    {
        try { job.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Removes <paramref name="id"/> and disposes its source.
    /// </summary>
    public void End(string id)
    {
        // A token taken before End keeps working but can no longer be cancelled through this
        // class.
        if (IsId(id) && all.TryRemove(id, out var job)) job.Dispose();
    }

    public int Count => all.Count;
}
