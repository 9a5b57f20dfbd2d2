/*
 * Coordinates processes that open the same store folder: a named mutex lets one process hold the
 * store, and a named auto-reset event lets another ask that holder to show itself. StoreStamps
 * records each file's length and write time so stale writes can be refused.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Forge.Engine;

public static class StoreLock
{
    static string Name(string kind, string storeRoot)
    {
        // Full path, trimmed of trailing separators and lowercased, so "C:\Store\" and "c:\store"
        // share one name; sixteen hash hex characters keep it short.
        var canon = System.IO.Path.GetFullPath(storeRoot)
            .TrimEnd('\\', '/').ToLowerInvariant();
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canon)))[..16];
        return $@"Local\DrariTec.{kind}.{id}";
    }

    public static Mutex? Take(string storeRoot, TimeSpan wait)
    {
        var m = new Mutex(false, Name("Store", storeRoot));
        // An abandoned mutex still passes ownership, so it is returned; on timeout the caller gets
        // null.
        try { if (m.WaitOne(wait)) return m; }
        catch (AbandonedMutexException) { return m; }
        m.Dispose();
        return null;
    }

    public static void AskShow(string storeRoot)
    {
        using var ev = new EventWaitHandle(false, EventResetMode.AutoReset,
            Name("Show", storeRoot));
        ev.Set();
    }

    public static RegisteredWaitHandle OnShow(string storeRoot, Action show)
    {
        var ev = new EventWaitHandle(false, EventResetMode.AutoReset,
            Name("Show", storeRoot));
        // Not run-once, so show fires on every AskShow.
        return ThreadPool.RegisterWaitForSingleObject(ev,
            (_, _) => show(), null, Timeout.Infinite, false);
    }
}

// Remembers the length and write time last seen for each file, so a
// write can be turned away once the file has changed since then.
public sealed class StoreStamps
{
    readonly ConcurrentDictionary<string, (long Length, DateTime Written)> seen
        = new(StringComparer.OrdinalIgnoreCase);

    public void Saw(string path)
    {
        var fi = new FileInfo(path);
        if (fi.Exists) seen[path] = (fi.Length, fi.LastWriteTimeUtc);
        else seen.TryRemove(path, out _);
    }

    public void Forget(string path) => seen.TryRemove(path, out _);

    public bool MayWrite(string path)
    {
        if (!seen.TryGetValue(path, out var was)) return true;
        var fi = new FileInfo(path);
        // Unknown paths and missing files also allow writing.
        return !fi.Exists || (fi.Length == was.Length
            && fi.LastWriteTimeUtc == was.Written);
    }
}
