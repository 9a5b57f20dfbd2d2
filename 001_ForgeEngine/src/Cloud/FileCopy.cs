namespace Forge.Engine.Cloud;

/// <summary>
/// Copies a file to a part file.
/// </summary>
/// <remarks>
/// A copy that fails or is cancelled deletes its part file where it can.
/// </remarks>
public static class FileCopy
{
    /// <summary>Copies <paramref name="from"/> to <paramref name="part"/> and returns the part's length.</summary>
    public static async System.Threading.Tasks.Task<long> ToPartAsync(
        string from, string part, System.Threading.CancellationToken stop = default)
    {
        try
        {
            await using var src = new System.IO.FileStream(
                from, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 1 << 20,
                useAsync: true);
            await using var dst = new System.IO.FileStream(
                part, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read, 1 << 20,
                useAsync: true);

            // Token-checked per chunk, so one stuck transfer does not sit out its attempt.
            await src.CopyToAsync(dst, 1 << 22, stop);
            // The length is read while the stream is still open, which is before the await using
            // disposes it.
            return dst.Length;
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // Deletion is best effort; a failure here is swallowed so the original error is the
            // one that surfaces.
            try { System.IO.File.Delete(part); }
            catch (Exception g) when (g is IOException or UnauthorizedAccessException) { }

            // Report the cancel as one rather than as the IO error it surfaced as.
            if (stop.IsCancellationRequested) throw new OperationCanceledException(stop);
            // Any other error is rethrown unchanged, keeping its stack.
            throw;
        }
    }
}
