using Forge.Engine.Crypto;
using Forge.Engine.Rpf;

namespace Forge.Engine.Game;

/// <summary>One name in a folder, enough to draw a row.</summary>
public sealed record GameListing(string Name, bool IsDirectory, bool IsArchive, long Size);

/// <summary>
/// Reads the live game's files the way GTA sees them: folders where there are folders, and RPF
/// archives opened in place where the path reaches through one, an archive inside an archive
/// included (<c>…/level.rpf/common.rpf/sfxic.rpf/SIC_16_B/SIC_16_B.awc</c>).
///
/// Archives are opened lazily and cached for as long as this object lives, so a climb through
/// dozens of folders opens each archive the once.
/// </summary>
public sealed class GameFiles : IDisposable
{
    GameKeys keys;
    readonly Dictionary<string, RpfArchive> archives = new Dictionary<string, RpfArchive>(StringComparer.Ordinal);

    public GameFiles(string root, GameKeys keys)
    {
        this.keys = keys;
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }
    readonly object gate = new object();

    /// <summary>A file's bytes. Throws when the path leaves the game folder, is a folder itself, or isn't there.</summary>
    public byte[] Read(string path)
    {
        var (archive, inside, loose) = Resolve(path);
        if (archive == null) return File.ReadAllBytes(loose!);
        if (!(archive.Find(inside) is RpfFileEntry file)) throw new FileNotFoundException("not a file: " + path);
        return archive.Extract(file);
    }

    /// <summary>The direct children of a folder, folders first.</summary>
    public IReadOnlyList<GameListing> List(string path)
    {
        var (archive, inside, loose) = Resolve(path, openLast: true);
        if (archive == null)
        {
            var dir = new DirectoryInfo(loose!);
            if (!dir.Exists) throw new DirectoryNotFoundException("not a folder: " + path);

            return dir.EnumerateDirectories().Select(d => new GameListing(d.Name, true, false, 0))
                      .Concat(dir.EnumerateFiles().Select(f => new GameListing(f.Name, false, IsArchiveName(f.Name), f.Length)))
                      .ToList();
        }

        var folder = (inside.Length == 0
            ? (RpfDirectoryEntry)archive.Root
            : archive.Find(inside) as RpfDirectoryEntry) ?? throw new DirectoryNotFoundException("not a folder: " + path);

        return folder.Children.OrderBy(c => c is RpfDirectoryEntry ? 0 : 1).Select(c => c switch
        {
            RpfDirectoryEntry => new GameListing(c.Name, true, false, 0),
            RpfBinaryEntry b  => new GameListing(c.Name, false, b.IsArchive, b.UncompressedSize),
            RpfResourceEntry r => new GameListing(c.Name, false, false, r.FileSize),
            _ => new GameListing(c.Name, false, false, 0),
        }).ToList();
    }

    /// <summary>
    /// Splits a game-relative path into the archive it's in and the rest inside it, nested archives
    /// included; or, with no archive, the file or folder on disk.
    ///
    /// With <paramref name="openLast"/>, a trailing <c>.rpf</c> is opened and returned as the archive
    /// with nothing left over, rather than left alone as a file – for listing one.
    /// </summary>
    (RpfArchive? Archive, string Inside, string? Loose) Resolve(string path, bool openLast = false)
    {
        var parts = RpfArchive.Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(s => s == "." || s == ".." || s.Contains(':'))) throw new ArgumentException("the path leaves the game folder", nameof(path));

        var folder = Root;
        // Built with a trailing separator so a sibling folder whose name merely starts with the
        // root's name does not pass the prefix test below.
        var leave = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var i = 0;
        RpfArchive? current = null;

        for (; i < parts.Length; i++)
        {
            var next = Path.Combine(folder, parts[i]);
            // Each step is checked after full resolution, so a part that still resolves outside
            // the root stops the walk even though "." and ".." were refused above.
            if (!(Path.GetFullPath(next).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(leave, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("the path leaves the game folder", nameof(path));

            var last = i == parts.Length - 1;
            if (Directory.Exists(next)) { folder = next; continue; }

            // A trailing archive is left as a file for Read and opened only when listing, so
            // reading an .rpf returns its bytes.
            if (File.Exists(next) && IsArchiveName(parts[i]) && (!last || openLast))
            { current = Top(next); i++; break; }          // opens the archive, then goes inside it

            // A plain file has nothing inside it: if it's the last thing asked for, it's read as one.
            // Anything else can't be there.
            if (last && File.Exists(next)) return (null, "", next);

            // Reached when a part is missing, or a plain file is named with more path after it;
            // the message names the path only up to the failing part.
            throw new FileNotFoundException("not found: " + string.Join('/', parts[..(i + 1)]));
        }

        if (current == null) return (null, "", folder);   // every part named a folder: what's left is a folder

        var from = i;
        for (; i < parts.Length; i++)
        {
            // The last part is the archive itself (a folder listing) only when asked; otherwise an
            // archive is far more likely to be nested in this one than pointed at.
            var last = i == parts.Length - 1;
            // Candidates are tried as whole paths from the current archive's start, so a folder
            // named like an archive that holds no archive entry is just stepped over and stays
            // part of the inner path.
            if (!IsArchiveName(parts[i])) continue;
            if (last && !openLast) continue;

            var inner = string.Join('/', parts[from..(i + 1)]);
            if (current.Find(inner) is RpfBinaryEntry nested && nested.IsArchive)
            {
                // Keyed by the game-relative path up to this archive, so the same nested archive
                // reached twice is opened once.
                current = Nested(current, nested, string.Join('/', parts[..(i + 1)]));
                from = i + 1;
            }
        }

        return (current, string.Join('/', parts[from..]), null);
    }

    RpfArchive Top(string file)
    {
        // Lowercased because Windows paths ignore case; two spellings of one file share a cache
        // slot.
        var key = Path.GetFullPath(file).ToLowerInvariant();
        var info = new FileInfo(file);
        var stamp = (info.Length, info.LastWriteTimeUtc);

        lock (gate)
        {
            // A tool swapping update.rpf in must not be papered over by the copy we opened first.
            // The dropped archives are disposed with this object, since another thread may still
            // be reading one.
            if (archives.ContainsKey(key) && stamps.TryGetValue(key, out var then) && then != stamp)
            {
                dropped.AddRange(archives.Values);
                archives.Clear();
                stamps.Clear();
            }

            if (!archives.TryGetValue(key, out var archive))
            {
                // The cache key is the real path, but the bytes may come from the kept copy or the
                // backup; the name passed is always the real file's name.
                archives[key] = archive = RpfArchive.Open(Untouched(file), keys, Path.GetFileName(file));
                stamps[key] = stamp;
            }
            return archive;
        }
    }

    readonly List<RpfArchive> dropped = new List<RpfArchive>();
    readonly Dictionary<string, (long Size, DateTime Modified)> stamps = new Dictionary<string, (long, DateTime)>(StringComparer.Ordinal);

    /// <summary>
    /// The file to read for an archive on disk. For <c>update.rpf</c> that is the copy kept in
    /// <see cref="KeepFolder"/> where it was taken from this same game version, else OpenIV's
    /// backup where it has the archive's size, else the file itself.
    /// </summary>
    public static string Untouched(string file)
    {
        if (!Path.GetFileName(file).Equals("update.rpf", StringComparison.OrdinalIgnoreCase)) return file;

        // Two levels up from update/update.rpf is the game folder, where VersionOf looks for the
        // executable.
        var game = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(file)));

        // The kept copy, where it belongs to the game version installed now.
        if (KeepFolder is { } keep
            && File.Exists(Path.Combine(keep, "update.rpf"))
            && File.Exists(Path.Combine(keep, "update.txt"))
            && File.ReadAllText(Path.Combine(keep, "update.txt")) == VersionOf(game))
            return Path.Combine(keep, "update.rpf");

        return ToolBackup(file) ?? file;
    }

    /// <summary>OpenIV's backup of this archive beside it, where it has the archive's size.</summary>
    static string? ToolBackup(string file)
    {
        var backup = new FileInfo(Path.Combine(Path.GetDirectoryName(file)!, "update_backup.rpf"));
        // Equal size is the only test that the backup matches the archive; a backup of another
        // length is ignored.
        return backup.Exists && backup.Length == new FileInfo(file).Length ? backup.FullName : null;
    }

    /// <summary>The folder a copy of the original <c>update.rpf</c> is kept in, with the game version
    /// it was taken from.</summary>
    public static string? KeepFolder { get; set; }

    static string VersionOf(string game)
    {
        var exe = Path.Combine(game, "GTA5.exe");
        return File.Exists(exe) ? $"{new FileInfo(exe).Length} {System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion}" : "";
    }

    /// <summary>Archives that aren't the game's original: OpenIV's backup and the store copy.</summary>
    public static bool IsToolCopy(string file)
    {
        var name = Path.GetFileName(file);
        return name.Equals("update_backup.rpf", StringComparison.OrdinalIgnoreCase)
            || name.Equals("update_store.rpf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Copies the game's original <c>update.rpf</c> into <see cref="KeepFolder"/>, with the
    /// game version beside it; one copy at a time, and none when the kept copy is already the one
    /// read.</summary>
    public static void KeepOriginal(string game)
    {
        // Interlocked.Exchange lets only one caller copy at a time; another caller returns at once
        // rather than waiting.
        if (KeepFolder == null || Interlocked.Exchange(ref keeping, 1) == 1) return;
        try
        {
            var file = Path.Combine(game, "update", "update.rpf");
            var version = VersionOf(game);
            if (!File.Exists(file) || version.Length == 0) return;
            // Nothing is copied when reads already come from the kept copy, so a good copy is
            // never overwritten by a possibly changed one.
            if (Untouched(file).StartsWith(KeepFolder, StringComparison.OrdinalIgnoreCase)) return;

            var backup = Path.Combine(game, "update", "update_backup.rpf");
            // A backup of another size means update.rpf may already differ from the original, so
            // nothing is copied rather than the current file.
            var source = ToolBackup(file) ?? (File.Exists(backup) ? null : file);
            if (source == null) return;

            Directory.CreateDirectory(KeepFolder);
            // Copied under a temporary name and moved in whole, so update.rpf in the keep folder
            // is never left half written.
            var temp = Path.Combine(KeepFolder, "update.rpf.part");
            using (var read = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
            using (var write = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                read.CopyTo(write, 1 << 20);

            File.Move(temp, Path.Combine(KeepFolder, "update.rpf"), overwrite: true);
            // Version written after the move; should this fail, the old or missing update.txt
            // keeps Untouched from choosing the new copy.
            File.WriteAllText(Path.Combine(KeepFolder, "update.txt"), version);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        finally { Volatile.Write(ref keeping, 0); }
    }

    static int keeping;

    RpfArchive Nested(RpfArchive parent, RpfBinaryEntry entry, string virtualPath)
    {
        var key = "rpf:" + virtualPath;
        lock (gate)
        {
            if (!archives.TryGetValue(key, out var archive)) archives[key] = archive = parent.OpenNested(entry);
            return archive;
        }
    }

    static bool IsArchiveName(string name)
        => name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        lock (gate)
        {
            foreach (var a in archives.Values.Concat(dropped)) a.Dispose();
            archives.Clear();
            dropped.Clear();
            stamps.Clear();
        }
    }
}
