using System.Text.RegularExpressions;
using Forge.Engine.Crypto;
using Forge.Engine.Rpf;

namespace Forge.Engine.Game;

/// <summary>One file the game has, and the archive in control of it.</summary>
public sealed record GameIndexEntry(string Path, long Size, int Priority);

/// <summary>
/// Every file of the asked-for kinds inside the game's archives, with its size and a priority
/// that decides which archive's copy of a name is the one the game uses.
/// </summary>
public static class GameIndex
{
    /// The order value in a DLC's setup2.xml.
    static readonly Regex OrderRx = new Regex(@"<order\s+value=""(\d+)""", RegexOptions.IgnoreCase);

    /// <summary>
    /// Every matching file inside the archives under the root, recursing into the archives those
    /// hold. Archives under <c>mods/</c> and tool copies are passed over.
    /// </summary>
    public static IReadOnlyList<GameIndexEntry> Build(string root, GameKeys keys,
        IReadOnlySet<string> extensions, Action<string>? progress = null)
    {
        root = Path.GetFullPath(root);
        var found = new List<GameIndexEntry>();

        // Each DLC folder's place in the patch order, from the archive holding its setup2.xml.
        var files = Directory.GetFiles(root, "*.rpf", SearchOption.AllDirectories);
        var ranks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A first pass reads every DLC's order before any entry is given a priority, since
        // update.rpf's dlc_patch entries need those ranks.
        foreach (var rel in files)
        {
            var full = Path.GetRelativePath(root, rel).Replace('\\', '/');
            if (!full.EndsWith("/dlc.rpf", StringComparison.OrdinalIgnoreCase) || full.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                using var a = RpfArchive.Open(rel, keys, null);
                // Keyed by folder name only, so two dlc.rpf in same-named folders share one rank,
                // the later one found winning.
                ranks[PackName(full)] = DlcOrder(a);
            }
            catch (Exception e) when (e is RpfException or IOException or UnauthorizedAccessException or KeysMissingException or ArgumentException)
            { }
        }

        var done = 0;
        foreach (var path in files)
        {
            var rel = Path.GetRelativePath(root, path).Replace('\\', '/');
            done++;
            if (rel.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) || GameFiles.IsToolCopy(path)) continue; // not the game's own archives

            progress?.Invoke($"{done}/{files.Length} {rel}");

            RpfArchive a;
            try { a = RpfArchive.Open(GameFiles.Untouched(path), keys, Path.GetFileName(path)); }
            catch (Exception e) when (e is RpfException or IOException or UnauthorizedAccessException or KeysMissingException or ArgumentException) { continue; }
            // Base archives rank 0 and update.rpf 1; a DLC of order r gets 2 + 2r, leaving the odd
            // value 3 + 2r for its dlc_patch files. Order 5 gives 12 for the pack and 13 for its
            // patch.
            using (a) Walk(a, rel, extensions, found,
                rel.Equals("update/update.rpf", StringComparison.OrdinalIgnoreCase) ? 1
                : (rel.EndsWith("/dlc.rpf", StringComparison.OrdinalIgnoreCase) ? 2 + 2 * ranks.GetValueOrDefault(PackName(rel)) : 0),
                rel.Equals("update/update.rpf", StringComparison.OrdinalIgnoreCase) ? ranks : null);
        }

        return found;
    }

    /// <summary>A DLC folder's rank from the pack itself: the order value in its <c>setup2.xml</c>.</summary>
    static int DlcOrder(RpfArchive a)
    {
        try
        {
            if (a.Find("setup2.xml") is not RpfFileEntry e) return 0;
            var m = OrderRx.Match(System.Text.Encoding.UTF8.GetString(a.Extract(e)));
            // A missing or unreadable order counts as 0, placing the pack with rank 2, still above
            // update.rpf.
            return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        }
        catch (Exception e) when (e is RpfException or IOException or KeysMissingException or FormatException or OverflowException)
        { return 0; }
    }

    /// <summary>The DLC folder a dlc.rpf sits in: its second-to-last path part
    /// (<c>&lt;FOLDER&gt;/dlc.rpf</c>).</summary>
    static string PackName(string rel)
    {
        var parts = rel.Split('/');
        // A path with no folder part is used as its own name.
        return parts.Length >= 2 ? parts[^2] : rel;
    }

    static void Walk(RpfArchive a, string prefix, IReadOnlySet<string> ext, List<GameIndexEntry> found, int prio,
        Dictionary<string, int>? packs = null)
    {
        var nested = new List<RpfBinaryEntry>();
        foreach (var e in a.Entries)
        {
            // Archives inside this one are walked after its own files.
            if (e is RpfBinaryEntry stored && stored.IsArchive) { nested.Add(stored); continue; }
            if (e is not RpfFileEntry file) continue;

            var at = e.Name.LastIndexOf('.');
            // Extensions are compared lowercased without the dot, so the set must hold lowercase
            // names such as "ytd".
            if (at < 0 || !ext.Contains(e.Name[(at + 1)..].ToLowerInvariant())) continue;

            found.Add(new GameIndexEntry(prefix + "/" + e.Path,
                file is RpfBinaryEntry binary ? binary.UncompressedSize : file.FileSize,
                PatchPrio(e.Path, prio, packs)));
        }

        foreach (var sub in nested)
        {
            RpfArchive n;
            try { n = a.OpenNested(sub); }
            catch (Exception e) when (e is RpfException or IOException or KeysMissingException) { continue; }
            // A nested archive inside dlc_patch/<pack>/ passes the patch rank to everything in it.
            using (n) Walk(n, prefix + "/" + sub.Path, ext, found, PatchPrio(sub.Path, prio, packs));
        }
    }

    /// <summary>
    /// A file under <c>dlc_patch/&lt;pack&gt;/</c> ranks one place above that pack's <c>dlc.rpf</c>,
    /// where the pack's order is known; anything else keeps the archive's rank.
    /// </summary>
    static int PatchPrio(string inner, int prio, Dictionary<string, int>? packs)
    {
        if (packs == null || !inner.StartsWith("dlc_patch/", StringComparison.OrdinalIgnoreCase)) return prio;

        // The pack name is the folder right after dlc_patch/; a bare "dlc_patch/x" file yields
        // that file name, which usually matches no pack.
        var name = inner.Split('/')[1];
        return packs.TryGetValue(name, out var r) ? 3 + 2 * r : prio;
    }

    /// <summary>The winning entry per file name, keeping the later one seen on a tie.</summary>
    public static Dictionary<string, GameIndexEntry> Active(IEnumerable<GameIndexEntry> list)
    {
        var best = new Dictionary<string, GameIndexEntry>(StringComparer.Ordinal);
        foreach (var e in list)
        {
            var name = e.Path[(e.Path.LastIndexOf('/') + 1)..].ToLowerInvariant();
            // Using >= lets a later archive of equal rank win; the result depends on the order
            // files were enumerated.
            if (!best.TryGetValue(name, out var had) || e.Priority >= had.Priority) best[name] = e;
        }

        return best;
    }

    /// <summary>
    /// A summary of the game's state: size and modification time of the executable and of
    /// <c>update.rpf</c>, and the number of archives, so an unchanged install can be told apart.
    /// </summary>
    public static string Stamp(string root)
    {
        string S(string p)
        {
            var f = new FileInfo(p);
            return f.Exists ? f.Length + ":" + f.LastWriteTimeUtc.Ticks : "-";
        }

        var rpf = Directory.GetFiles(root, "*.rpf", SearchOption.AllDirectories);

        // Only the executable, update.rpf and the archive count are stamped, so editing another
        // archive in place without changing the count goes unnoticed.
        return S(Path.Combine(root, "GTA5.exe")) + "|" + S(Path.Combine(root, "update", "update.rpf")) + "|" + rpf.Length;
    }
}
