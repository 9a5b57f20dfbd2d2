/*
 * Serves a local request API for a desktop host. HandleRequestAsync strips a fixed prefix from the
 * request path and looks the rest up in a route table that is built once. Each handler works on
 * game archives, the user's data folder, the app folder held in _fiveMApp, downloadable packs, or
 * account, licence and update state. Detect runs on the thread pool and fills the state most
 * handlers share: the chosen install, the keys in _game with their report, and the GameFiles
 * reader. Pack installs and restores stage patched archives first, track each target with
 * ChangeTracker, and then pass every copy to CommandRunner in one job.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Forge.Engine.Cloud;
using Forge.Engine.Crypto;
using Forge.Engine.Game;
using Forge.Engine.Keys;
using Forge.Engine.Rpf;
using Strings;

namespace App;

/// <summary>
/// Instance state is written by Detect and by the folder pickers, and read by the handlers. Only
/// IndexGame takes _lock, so other handlers can run while a detection is under way.
/// </summary>
internal sealed class InstallBridge : IDisposable
{
    // JsonSerializerDefaults.Web = camelCase properties, case-insensitive reads.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// This client is shared by every instance and is used for the pack index refresh; any request
    /// that takes longer than 20 seconds fails.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20d) };

    /// <summary>
    /// Holds string-table entries 145 through 209. Entries 145 to 197 are also the keys of the
    /// route table in Routes, so every route key is in this set, along with entries 198 to 209.
    /// Comparison is ordinal, so letter case matters.
    /// </summary>
    internal static readonly IReadOnlySet<string> knownNames = new HashSet<string>(StringComparer.Ordinal)
    {
        StringTable.GetString145(), StringTable.GetString146(), StringTable.GetString147(), StringTable.GetString148(),
        StringTable.GetString149(), StringTable.GetString150(), StringTable.GetString151(), StringTable.GetString152(),
        StringTable.GetString153(), StringTable.GetString154(), StringTable.GetString155(), StringTable.GetString156(),
        StringTable.GetString157(), StringTable.GetString158(), StringTable.GetString159(), StringTable.GetString160(),
        StringTable.GetString161(), StringTable.GetString162(), StringTable.GetString163(), StringTable.GetString164(),
        StringTable.GetString165(), StringTable.GetString166(), StringTable.GetString167(), StringTable.GetString168(),
        StringTable.GetString169(), StringTable.GetString170(), StringTable.GetString171(), StringTable.GetString172(),
        StringTable.GetString173(), StringTable.GetString174(), StringTable.GetString175(), StringTable.GetString176(),
        StringTable.GetString177(), StringTable.GetString178(), StringTable.GetString179(), StringTable.GetString180(),
        StringTable.GetString181(), StringTable.GetString182(), StringTable.GetString183(), StringTable.GetString184(),
        StringTable.GetString185(), StringTable.GetString186(), StringTable.GetString187(), StringTable.GetString188(),
        StringTable.GetString189(), StringTable.GetString190(), StringTable.GetString191(), StringTable.GetString192(),
        StringTable.GetString193(), StringTable.GetString194(), StringTable.GetString195(), StringTable.GetString196(),
        StringTable.GetString197(), StringTable.GetString198(), StringTable.GetString199(), StringTable.GetString200(),
        StringTable.GetString201(), StringTable.GetString202(), StringTable.GetString203(), StringTable.GetString204(),
        StringTable.GetString205(), StringTable.GetString206(), StringTable.GetString207(), StringTable.GetString208(),
        StringTable.GetString209(),
    };

    /// <summary>
    /// CreatePackIndex builds this on first use. ExecutionAndPublication lets only one thread run
    /// the factory even under concurrent requests. An exception from the factory is cached and
    /// rethrown on every later access.
    /// </summary>
    private static readonly Lazy<PackIndexStore> PackIndex =
        new(CreatePackIndex, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly FileHashes Hashes = new();
    /// <summary>
    /// Holds cancellation tokens keyed by the caller's job id. InJob takes a token and ends the
    /// job, and the cancel route cancels a job by id.
    /// </summary>
    private static readonly Jobs BackgroundJobs = new();
    /// <summary>
    /// A single downloader serves the whole process. It has its own HTTP client with a ten-minute
    /// timeout and is given the pack URL, the local store folder and IsAnyProcessRunning. Its Key
    /// is set again before each pack fetch in the route table.
    /// </summary>
    private static readonly PackDownloader Downloader = new(
        new HttpClient { Timeout = TimeSpan.FromMinutes(10d) }, PacksUrl, PacksStore, IsAnyProcessRunning, 134217728L);

    private IWin32Window _owner;
    /// <summary>
    /// Holds the folder saved in settings. Detect uses it only when GameInstall.IsLegacy accepts it
    /// and otherwise searches for an install.
    /// </summary>
    private string? _gameFolder;
    private string? _keyFolder;
    private string? _codeWalkerFolder;
    /// <summary>
    /// When set, CanWriteTo only allows installs under the temp folder, live files and saved files
    /// go under this root, and the data root is derived from it.
    /// </summary>
    private string? _sandboxRoot;
    /// <summary>
    /// Holds a fixed app folder. When set, Detect uses it only if it exists and never searches
    /// instead.
    /// </summary>
    private string? _fiveMAppOverride;
    private readonly string _dataRoot;
    private readonly Forge.Engine.StoreStamps _stamps;
    /// <summary>
    /// Written by Detect on a thread-pool thread and read by the handlers. It stays null until
    /// detection finds an install.
    /// </summary>
    private GameInstall? _install;
    private string? _fiveMApp;
    /// <summary>
    /// Holds GameKeys.None until Detect loads keys. Apply, archive reads and the GameFiles reader
    /// all use this key set.
    /// </summary>
    private GameKeys _game;
    private KeyReport? _report;
    /// <summary>
    /// Rebuilt after every install job and on each detection. It is null while a job runs or when
    /// no install was found.
    /// </summary>
    private GameFiles? _files;
    /// <summary>
    /// Holds the running or most recent detection. The first status route starts one only when this
    /// is null; the refresh route and the three folder pickers replace it.
    /// </summary>
    private Task? _detect;
    /// <summary>
    /// Taken only by IndexGame, so two index requests never build or write the same cache file at
    /// the same time.
    /// </summary>
    private readonly object _lock = new();

    public InstallBridge(IWin32Window owner, string? gameFolder, string? keyFolder, string? codeWalkerFolder,
        string? sandboxRoot = null, string? fiveMAppFolder = null)
    {
        _owner = owner;
        _gameFolder = gameFolder;
        _keyFolder = keyFolder;
        _codeWalkerFolder = codeWalkerFolder;
        _sandboxRoot = sandboxRoot;
        _fiveMAppOverride = fiveMAppFolder;
        // The data root for ResolveDataFile, derived from the sandbox root, which may be null.
        _dataRoot = AppPaths.ResolveDataPath(_sandboxRoot);
        _stamps = new Forge.Engine.StoreStamps();
        // Keys start empty, so nothing can be decrypted until Detect has run.
        _game = GameKeys.None;
    }

    /// <summary>
    /// Set by a route from a query flag. It is true only when the flag parses as the boolean true.
    /// </summary>
    public bool HoldOnClose { get; private set; }

    public event Action? QuitRequested;

    public event Action? ShowRequested;

    /// <summary>
    /// Raised with the request body decoded as UTF-8.
    /// </summary>
    public event Action<string>? CheckDone;

    /// <summary>
    /// An optional hook for a self-test route. When it is null, that route answers 404.
    /// </summary>
    public Func<string, Task<HttpResponse>>? SelftestShot { get; set; }

    internal static string PacksUrl
    {
        get
        {
            // An environment variable overrides the pack server address. An unset or empty
            // variable falls back to the built-in address from the string table.
            string? url = Environment.GetEnvironmentVariable(StringTable.GetString74());
            if (url == null || url.Length <= 0)
                return StringTable.GetString75();
            return url;
        }
    }

    /// <summary>
    /// The local folder for downloaded pack files, under the app's data folder.
    /// </summary>
    private static string PacksStore => Path.Combine(AppPaths.DataFolder, StringTable.GetString140());

    /// <summary>
    /// Without a sandbox, every install may be written. In a sandbox, only an install whose full
    /// path starts with the temp folder's full path may be written, compared without regard to
    /// case.
    /// </summary>
    private bool CanWriteTo(GameInstall install) =>
        _sandboxRoot == null || Path.GetFullPath(install.Folder)
            .StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs Detect on the thread pool. Callers await the returned task and also store it in
    /// _detect.
    /// </summary>
    private Task StartDetect() => Task.Run(Detect);

    private object Status()
    {
        // The routes serialise this object as JSON. Before any detection, every key flag reads
        // false, problems is an empty array, and codeWalker falls back to the configured folder.
        // remembered is true only when the detected install is the folder saved in settings.
        return new
        {
            app = StringTable.GetString83(),
            version = typeof(InstallBridge).Assembly.GetName().Version?.ToString(3),
            game = _install == null ? null : new { folder = _install.Folder },
            remembered = _install != null && _gameFolder != null && SamePath(_gameFolder, _install.Folder),
            fiveMApp = _fiveMApp,
            environment = Environment.GetEnvironmentVariable(StringTable.GetString100()),
            keys = new
            {
                aes = _report?.Aes ?? false,
                ng = _report?.Ng ?? false,
                awc = _report?.Awc ?? false,
                aesFrom = _report?.AesFrom,
                ngFrom = _report?.NgFrom,
                keyFolder = _keyFolder,
                codeWalker = _report?.CodeWalker ?? _codeWalkerFolder,
                problems = _report?.Problems ?? Array.Empty<string>(),
            },
        };
    }

    /// <summary>
    /// Throws instead of returning null, so any caller that reads game files fails with one
    /// not-found error when no install was detected.
    /// </summary>
    private GameFiles Files() => _files ?? throw new DirectoryNotFoundException(StringTable.GetString101());

    private HttpResponse IndexGame(string kinds)
    {
        if (_install == null)
            throw new DirectoryNotFoundException(StringTable.GetString101());
        // Normalises the comma list: each entry is trimmed and lower-cased, and kept only if every
        // character is a letter or digit. For example, " Abc,def,,abc,x.y" gives abc and def. The
        // kinds are sorted before the set is built, so the same kinds in any order produce the
        // same key below.
        HashSet<string> wanted = kinds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(k => k.ToLowerInvariant())
            .Where(k => k.All(char.IsLetterOrDigit))
            .OrderBy(k => k)
            .ToHashSet();
        // A list that is empty after filtering, such as ",," or one holding only punctuation, is
        // rejected.
        if (wanted.Count == 0)
            throw new ArgumentException(StringTable.GetString102());

        // The key joins the folder stamp from GameIndex.Stamp, the sorted kinds and the
        // lower-cased folder. A new stamp, a different kind set or another folder therefore each
        // lead to a different cache file.
        string key = StringTable.GetString103() + GameIndex.Stamp(_install.Folder) + StringTable.GetString104() +
            string.Join(',', wanted) + StringTable.GetString104() + _install.Folder.ToLowerInvariant();
        // The cache file name carries the first 12 hex digits of the key's SHA-1, lower-cased. The
        // full key is also written at the head of the file's text.
        string cache = Path.Combine(AppPaths.DataFolder, StringTable.GetString105() +
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 12).ToLowerInvariant() +
            StringTable.GetString106());
        lock (_lock)
        {
            // A cached index is returned as it is. Nothing here removes old cache files.
            if (File.Exists(cache))
                return new HttpResponse(200, StringTable.GetString107(), File.ReadAllBytes(cache));
            // Each built entry becomes one line of path, size and priority, separated by tabs and
            // ending in a newline.
            IReadOnlyList<GameIndexEntry> entries = GameIndex.Build(_install.Folder, _game, wanted, null);
            var text = new StringBuilder(StringTable.GetString108() + key + StringTable.GetString109());
            foreach (GameIndexEntry entry in entries)
                text.Append(entry.Path).Append('\t').Append(entry.Size).Append('\t').Append(entry.Priority).Append('\n');
            byte[] data = Encoding.UTF8.GetBytes(text.ToString());
            // Creates the data folder in case it does not exist yet, before the cache is written.
            Directory.CreateDirectory(AppPaths.DataFolder);
            File.WriteAllBytes(cache, data);
            return new HttpResponse(200, StringTable.GetString107(), data);
        }
    }

    // Each requested path becomes a length prefix and its bytes; an unreadable one is -1.
    private byte[] ReadBatch(byte[] body)
    {
        // Paths come one per line. Blank lines are dropped and each path is trimmed. More than
        // 4096 paths are refused before any file is read.
        string[] paths = Encoding.UTF8.GetString(body)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (paths.Length > 4096)
            throw new ArgumentException(StringTable.GetString110());
        using var output = new MemoryStream();
        // The output starts with the path count as a 4-byte integer in the machine's byte order.
        // For each path it then holds the length, or -1, followed by the bytes. Two paths, the
        // first 3 bytes long and the second missing, give 4 + 4 + 3 + 4 = 15 bytes.
        output.Write(BitConverter.GetBytes(paths.Length));
        foreach (string path in paths)
        {
            byte[]? data = null;
            // Only the listed exception types turn into -1; any other exception aborts the whole
            // batch. With no install, Files throws DirectoryNotFoundException, which is listed, so
            // every entry is -1. An empty file gives length 0, which a reader can tell apart from
            // -1.
            try
            {
                data = Files().Read(path);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or RpfException
                or IOException or KeysMissingException or UnauthorizedAccessException or ArgumentException)
            {
            }
            output.Write(BitConverter.GetBytes(data != null ? data.Length : -1));
            if (data != null)
                output.Write(data);
        }
        return output.ToArray();
    }

    private async Task<HttpResponse> InstallPackAsync(byte[] zipBytes)
    {
        // Takes the install once, so the whole install works on one folder even if detection
        // replaces _install meanwhile.
        GameInstall install = _install ?? throw new DirectoryNotFoundException(StringTable.GetString101());
        var archiveData = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        InstallManifest manifest;
        // Every file's new bytes are read into memory while the zip is open, keyed by zip entry
        // name. A missing manifest entry, a null manifest or a missing data entry stops the
        // install before anything is staged.
        using (var package = new ZipArchive(new MemoryStream(zipBytes)))
        {
            using (Stream stream = (package.GetEntry(StringTable.GetString454())
                       ?? throw new ArgumentException(StringTable.GetString502())).Open())
                manifest = JsonSerializer.Deserialize<InstallManifest>(stream, Json)
                    ?? throw new ArgumentException(StringTable.GetString503());
            foreach (InstallFile file in manifest.Files)
            {
                ZipArchiveEntry entry = package.GetEntry(file.Data)
                    ?? throw new ArgumentException(file.Data + StringTable.GetString116());
                using Stream source = entry.Open();
                using var output = new MemoryStream();
                await source.CopyToAsync(output);
                archiveData[file.Data] = output.ToArray();
            }
        }
        // A pack must replace files, restore files, or both. A pack that does neither is rejected.
        if (manifest.Files.Length == 0 && (manifest.Restore?.Length ?? 0) == 0)
            throw new ArgumentException(StringTable.GetString504());

        // Each install gets its own staging folder under the data folder. Its name is a local time
        // stamp in a table format, a table separator and the first six characters of a new GUID.
        string staging = Path.Combine(AppPaths.DataFolder, StringTable.GetString63(),
            DateTime.Now.ToString(StringTable.GetString378()) + StringTable.GetString379() +
            Guid.NewGuid().ToString(StringTable.GetString380()).Substring(0, 6));
        try
        {
            // Patching runs on the thread pool. If any archive fails, the exception propagates
            // before any tracking or copying, and the finally block still removes the staging
            // folder.
            List<CommandRunner.Copy> copies =
                await Task.Run(() => BuildPatchedCopies(install, manifest, archiveData, staging));
            var tracker = new ChangeTracker(install.Folder);
            string[]? restore = manifest.Restore;
            List<CommandRunner.Copy> restores;
            string[] missing;
            // Restores are planned before the new targets are tracked, so PlanRestore only sees
            // changes recorded by earlier installs.
            if (restore == null || restore.Length <= 0)
            {
                restores = new List<CommandRunner.Copy>();
                missing = Array.Empty<string>();
            }
            else
            {
                (restores, missing) = PlanRestore(install, tracker, restore);
            }
            // Each target is tracked before the copy job runs. The loop after the job settles that
            // entry one way or the other.
            foreach (CommandRunner.Copy copy in copies)
                tracker.TrackFile(copy.Target);

            // Patched copies and restores go to CommandRunner as one job, and its single result
            // decides the bookkeeping for both.
            var all = new List<CommandRunner.Copy>(copies.Count + restores.Count);
            all.AddRange(copies);
            all.AddRange(restores);
            CommandRunner.Result result = await RunInstallJobAsync(install, all);
            // On success each target is marked installed under the manifest's label. On failure,
            // UntrackIfUnchanged is asked to drop the entry.
            foreach (CommandRunner.Copy copy in copies)
            {
                if (result.Ok)
                    tracker.MarkInstalled(copy.Target, manifest.Label);
                else
                    tracker.UntrackIfUnchanged(copy.Target);
            }
            // Restored targets stop being tracked only when the job succeeded. On failure their
            // entries remain.
            if (result.Ok)
            {
                foreach (CommandRunner.Copy copy in restores)
                    tracker.Untrack(copy.Target);
            }
            // On success the body lists installed and restored targets, the tracked paths that
            // matched neither recorded hash, and the tracker's statuses. A failed job answers 500
            // with the runner's error or a fixed message.
            return result.Ok
                ? HttpResponse.Json(new
                {
                    installed = copies.Select(c => c.Target).ToArray(),
                    restored = restores.Select(c => c.Target).ToArray(),
                    missing,
                    backup = tracker.GetStatuses(),
                }, 200)
                : HttpResponse.Error(500, StringTable.GetString505(), result.Error ?? StringTable.GetString506());
        }
        finally
        {
            // An IOException during cleanup is ignored, so it does not replace the install's own
            // result or exception.
            try
            {
                if (Directory.Exists(staging))
                    Directory.Delete(staging, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    // Decode every file of the pack into the staging folder; nothing touches the game until
    // the whole pack has decoded.
    private List<CommandRunner.Copy> BuildPatchedCopies(GameInstall install, InstallManifest manifest,
        Dictionary<string, byte[]> archiveData, string staging)
    {
        // Files are grouped by archive path after backslashes become forward slashes and outer
        // slashes are trimmed, without regard to case. "dir\\Pack" and "/DIR/Pack/" therefore
        // patch one archive once.
        var copies = new List<CommandRunner.Copy>();
        foreach (IGrouping<string, InstallFile> group in manifest.Files.GroupBy(
                     f => f.Archive.Replace('\\', '/').Trim('/'), StringComparer.OrdinalIgnoreCase))
        {
            string archive = group.Key;
            // An archive path must end with the table suffix and must have no segment that
            // IsUnsafeSegment rejects.
            if (!archive.EndsWith(StringTable.GetString452(), StringComparison.OrdinalIgnoreCase) ||
                archive.Split('/').Any(IsUnsafeSegment))
                throw new ArgumentException(archive + StringTable.GetString113());
            string source = Path.Combine(install.Folder, archive.Replace('/', '\\'));
            // The archive must already exist in the install, because the patch replaces entries of
            // the existing archive.
            if (!File.Exists(source))
                throw new FileNotFoundException(archive + StringTable.GetString114());
            // When the pack asks for the original, the tracked backup is patched instead of the
            // installed file, provided OriginalBackup finds the installed copy still unchanged.
            // Otherwise it falls back to the file on disk. Either way it is read and written under
            // the game archive's name, which its key follows.
            if (manifest.Original)
                source = OriginalBackup(install, archive) ?? source;

            // Keyed by entry path without regard to case. If two manifest files name the same
            // entry, the later one wins.
            var changed = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (RpfArchive rpf = RpfArchive.Open(source, _game, Path.GetFileName(archive)))
            {
                foreach (InstallFile file in group)
                {
                    // Every named entry must exist as a binary entry in the archive; otherwise the
                    // whole pack fails.
                    var entry = rpf.Find(file.File) as RpfBinaryEntry
                        ?? throw new FileNotFoundException(archive + StringTable.GetString115() + file.File +
                                                           StringTable.GetString116());
                    byte[] data = archiveData[file.Data];
                    // A plain AWC body is encrypted again when the archive's own copy is encrypted.
                    if (file.File.EndsWith(StringTable.GetString117(), StringComparison.OrdinalIgnoreCase)
                        && AwcCipher.IsPlain(data) && !AwcCipher.IsPlain(rpf.Extract(entry)))
                        data = Apply(data);
                    changed[file.File] = data;
                }
            }

            // The patched archive is written to the same relative path under the staging folder.
            // It is then recorded as a copy from that file to the archive's relative path,
            // together with the staged file's SHA-256.
            string output = Path.Combine(staging, archive.Replace('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            RpfPatcher.Replace(source, changed, _game, output, Path.GetFileName(archive));
            copies.Add(new CommandRunner.Copy(output, archive, CommandRunner.Sha256(output)));
        }
        return copies;
    }

    private static string? OriginalBackup(GameInstall install, string archive)
    {
        // Returns the backup only when three things hold: a recorded change for this archive
        // exists, its backup file exists, and the installed file still hashes to the change's
        // InstalledSha256. Paths are compared after slash conversion and trimming, without regard
        // to case. Otherwise, or when reading the installed file throws IOException, it returns
        // null and callers use the installed file.
        var tracker = new ChangeTracker(install.Folder);
        ChangeTracker.Change? change = tracker.LoadChanges().FirstOrDefault(c =>
            string.Equals(c.Path.Replace('\\', '/').Trim('/'), archive, StringComparison.OrdinalIgnoreCase));
        string backup = tracker.GetBackupPath(archive);
        if (change == null || !File.Exists(backup))
            return null;
        try
        {
            // If something else replaced the file after the install, the hash differs, null is
            // returned and the file on disk is used.
            return CommandRunner.Sha256(Path.Combine(install.Folder, archive.Replace('/', '\\'))) == change.InstalledSha256
                ? backup : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private byte[] ReadArchiveEntry(string path)
    {
        GameInstall install = _install ?? throw new DirectoryNotFoundException(StringTable.GetString101());
        // The path is made of the archive's relative path, the table marker, and then the entry
        // path inside that archive.
        string relative = path.Replace('\\', '/').Trim('/');
        int cut = relative.IndexOf(StringTable.GetString111(), StringComparison.OrdinalIgnoreCase);
        if (cut < 0)
            throw new ArgumentException(path + StringTable.GetString112());

        // The archive part ends four characters after the start of the marker, and the entry path
        // begins one character later. With the marker at index 10, the archive is the first 14
        // characters and the entry path starts at index 15.
        string archive = relative.Substring(0, cut + 4);
        if (archive.Split('/').Any(IsUnsafeSegment))
            throw new ArgumentException(archive + StringTable.GetString113());
        // The archive is opened from the tracked backup when OriginalBackup accepts it, and
        // otherwise from the installed file. In both cases it is opened under the installed file's
        // name.
        string onDisk = Path.Combine(install.Folder, archive.Replace('/', '\\'));
        if (!File.Exists(onDisk))
            throw new FileNotFoundException(archive + StringTable.GetString114());
        using RpfArchive rpf = RpfArchive.Open(OriginalBackup(install, archive) ?? onDisk, _game, Path.GetFileName(onDisk));
        string entryPath = relative.Substring(cut + 5);
        var child = rpf.Find(entryPath) as RpfBinaryEntry
            ?? throw new FileNotFoundException(archive + StringTable.GetString115() + entryPath + StringTable.GetString116());
        byte[] data = rpf.Extract(child);
        // A path ending with the same table suffix that BuildPatchedCopies re-encrypts is returned
        // through AwcCipher.Plain with the current keys. Other entries are returned as stored.
        return relative.EndsWith(StringTable.GetString117(), StringComparison.OrdinalIgnoreCase)
            ? AwcCipher.Plain(data, _game) : data;
    }

    private async Task<HttpResponse> DiffArchiveAsync(string archivePath, byte[] archiveBytes)
    {
        GameInstall install = _install ?? throw new DirectoryNotFoundException(StringTable.GetString101());
        // Applies the same checks as BuildPatchedCopies: the table suffix, safe segments, and an
        // archive that exists in the install.
        string archive = archivePath.Replace('\\', '/').Trim('/');
        if (!archive.EndsWith(StringTable.GetString452(), StringComparison.OrdinalIgnoreCase) ||
            archive.Split('/').Any(IsUnsafeSegment))
            throw new ArgumentException(archive + StringTable.GetString113());
        string onDisk = Path.Combine(install.Folder, archive.Replace('/', '\\'));
        if (!File.Exists(onDisk))
            throw new FileNotFoundException(archive + StringTable.GetString114());
        // The comparison runs on the thread pool, and the zip bytes become the response body.
        return HttpResponse.Bytes(await Task.Run(() => RepackArchive(install, archive, onDisk, archiveBytes)));
    }

    // Zips the entries of an edited archive that differ from (or are missing in) the game's copy.
    private byte[] RepackArchive(GameInstall install, string archive, string onDisk, byte[] archiveBytes)
    {
        using RpfArchive original = RpfArchive.Open(OriginalBackup(install, archive) ?? onDisk, _game, Path.GetFileName(onDisk));
        using RpfArchive edited = RpfArchive.Open(archiveBytes, Path.GetFileName(onDisk), _game);
        // changed and added collect entry paths for the manifest. Only changed entries get data in
        // the zip, and entries missing from the edited archive are not reported.
        var changed = new List<string>();
        var added = new List<string>();
        using var buffer = new MemoryStream();
        // leaveOpen is true so buffer stays usable after the zip is disposed. The zip must be
        // disposed before ToArray so that its central directory is written.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (RpfBinaryEntry entry in edited.Entries.OfType<RpfBinaryEntry>())
            {
                // Nested archive entries are skipped and never compared.
                if (entry.IsArchive)
                    continue;
                if (original.Find(entry.Path) is not RpfBinaryEntry match)
                {
                    added.Add(entry.Path);
                    continue;
                }
                byte[] data = edited.Extract(entry);
                // Entries are compared byte for byte. A differing entry is stored uncompressed
                // under the table prefix plus its path.
                if (!data.AsSpan().SequenceEqual(original.Extract(match)))
                {
                    changed.Add(entry.Path);
                    using Stream stream = zip.CreateEntry(StringTable.GetString451() + entry.Path,
                        CompressionLevel.NoCompression).Open();
                    stream.Write(data);
                }
            }
            // The manifest is written last, under the entry name InstallPackAsync reads, and holds
            // the changed and added lists.
            using (Stream manifest = zip.CreateEntry(StringTable.GetString454()).Open())
                JsonSerializer.Serialize(manifest, new { changed, added }, Json);
        }
        return buffer.ToArray();
    }

    internal static bool IsAnyBlockerRunning()
    {
        (bool setup, bool launcher, _) = ProcessStates();
        // A setup or launcher process blocks live-file writes and restores. The third state is
        // reported but does not block.
        return setup | launcher;
    }

    private static object ProcessStatus()
    {
        (bool setup, bool launcher, bool alternate) = ProcessStates();
        return new { setup, launcher, alternate };
    }

    private static (bool setup, bool launcher, bool alternate) ProcessStates()
    {
        // Each flag scans the full process list, so one call makes three passes. setup matches a
        // name prefix, launcher one exact name or a contained text, and alternate either of two
        // exact names, all without regard to case.
        bool setup = AnyProcessMatches(name =>
            name.StartsWith(StringTable.GetString438(), StringComparison.OrdinalIgnoreCase));
        bool launcher = AnyProcessMatches(name =>
            name.Equals(StringTable.GetString437(), StringComparison.OrdinalIgnoreCase) ||
            name.Contains(StringTable.GetString440(), StringComparison.OrdinalIgnoreCase));
        bool alternate = AnyProcessMatches(name =>
            name.Equals(StringTable.GetString439(), StringComparison.OrdinalIgnoreCase) ||
            name.Equals(StringTable.GetString442(), StringComparison.OrdinalIgnoreCase));
        return (setup, launcher, alternate);
    }

    private string? LiveFilePath(string which)
    {
        // In a sandbox, only the two known names are accepted, and both map into one folder under
        // the sandbox root with a fixed suffix.
        if (_sandboxRoot != null)
        {
            if (which != StringTable.GetString118() && which != StringTable.GetString119())
                throw new ArgumentException(StringTable.GetString120());
            return Path.Combine(_sandboxRoot, StringTable.GetString121(), which + StringTable.GetString122());
        }
        // Outside a sandbox, the first name maps under the roaming application-data folder and the
        // second under Documents. When Documents is not available, null is returned and the
        // callers turn it into an error.
        if (which == StringTable.GetString118())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringTable.GetString123(), StringTable.GetString124());
        if (which == StringTable.GetString119())
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return documents != null && documents.Length > 0
                ? Path.Combine(documents, StringTable.GetString125(), StringTable.GetString126(), StringTable.GetString127())
                : null;
        }
        // Any other name is refused.
        throw new ArgumentException(StringTable.GetString120());
    }

    private string BackupFilePath(string which)
    {
        // The name is checked here before ResolveDataFile places the backup under the data root
        // with a fixed prefix.
        bool known = which == StringTable.GetString118() || which == StringTable.GetString119();
        string prefix = StringTable.GetString128();
        if (!known)
            throw new ArgumentException(StringTable.GetString120());
        return ResolveDataFile(prefix + which + StringTable.GetString122(), false);
    }

    private async Task<HttpResponse> WriteLiveFileAsync(string which, byte[] data)
    {
        string live = LiveFilePath(which) ?? throw new ArgumentException(StringTable.GetString479());
        // Checks run in order: the live file must exist (404), no blocking process may run (409),
        // and the body must be 1 to 1,048,576 bytes whose ASCII text contains a fixed marker, in
        // any case (400).
        if (!File.Exists(live))
            return HttpResponse.Error(404, StringTable.GetString61(), StringTable.GetString480());
        if (IsAnyBlockerRunning())
            return HttpResponse.Error(409, StringTable.GetString461(), StringTable.GetString462());
        if (data.Length == 0 || data.Length > 1048576 ||
            !Encoding.ASCII.GetString(data).Contains(StringTable.GetString529(), StringComparison.OrdinalIgnoreCase))
            return HttpResponse.Error(400, StringTable.GetString530(), StringTable.GetString531());

        // The first write keeps a backup of the file as it was, and later writes leave that backup
        // alone until a restore deletes it. The copy goes to a side file and is then moved, so a
        // half-copied backup never stands under the real name.
        string backup = BackupFilePath(which);
        if (!File.Exists(backup))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Copy(live, backup + StringTable.GetString57(), true);
            File.Move(backup + StringTable.GetString57(), backup, true);
        }
        // The live file itself uses the same side-file-then-move pattern.
        await File.WriteAllBytesAsync(live + StringTable.GetString57(), data);
        File.Move(live + StringTable.GetString57(), live, true);
        return HttpResponse.Json(new { bytes = data.Length, saved = true }, 200);
    }

    private async Task<HttpResponse> RestoreLiveFileAsync(string which)
    {
        string live = LiveFilePath(which) ?? throw new ArgumentException(StringTable.GetString479());
        string backup = BackupFilePath(which);
        // A restore needs a backup. Without one it answers 404, before the process check.
        if (!File.Exists(backup))
            return HttpResponse.Error(404, StringTable.GetString61(), StringTable.GetString523());
        if (IsAnyBlockerRunning())
            return HttpResponse.Error(409, StringTable.GetString461(), StringTable.GetString462());

        // Writes the backup back through a side file and then deletes the backup, so the next
        // write records a fresh one.
        byte[] original = await File.ReadAllBytesAsync(backup);
        Directory.CreateDirectory(Path.GetDirectoryName(live)!);
        await File.WriteAllBytesAsync(live + StringTable.GetString57(), original);
        File.Move(live + StringTable.GetString57(), live, true);
        File.Delete(backup);
        return HttpResponse.Json(new { bytes = original.Length }, 200);
    }

    private string ResolveDataFile(string relative, bool allowRoot = false)
    {
        // Either slash may be used, and outer separators are trimmed. An empty path is accepted
        // only with allowRoot and then names the data root itself. A path with any segment that
        // IsUnsafeSegment rejects is refused.
        string root = Path.GetFullPath(_dataRoot).TrimEnd('\\') + StringTable.GetString67();
        string clean = relative.Replace('/', '\\').Trim('\\');
        if (clean.Length == 0 && !allowRoot || clean.Length > 0 && clean.Split('\\').Any(IsUnsafeSegment))
            throw new ArgumentException(StringTable.GetString129());
        // After GetFullPath, the result with the same suffix appended must still start with the
        // root, or the request is refused.
        string full = Path.GetFullPath(Path.Combine(root, clean));
        if (!(full.TrimEnd('\\') + StringTable.GetString67()).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(StringTable.GetString129());
        return full;
    }

    private byte[] Apply(byte[] body)
    {
        // Requires the AWC key from the loaded key set.
        if (!_game.HasAwc)
            throw new KeysMissingException(StringTable.GetString130());
        // The body is zero-padded to a multiple of 4 before encryption. A 10-byte body becomes (10
        // + 3) / 4 * 4 = 12 bytes, while 12 stays 12. The padded array is returned, so the length
        // may grow by up to 3.
        byte[] padded = new byte[(body.Length + 3) / 4 * 4];
        body.CopyTo(padded, 0);
        AwcCipher.Encrypt(padded, _game.AwcKey);
        return padded;
    }

    private async Task<HttpResponse> RestoreFilesAsync(string[]? paths)
    {
        GameInstall install = _install ?? throw new DirectoryNotFoundException(StringTable.GetString101());
        var tracker = new ChangeTracker(install.Folder);
        // A null list means every tracked change. Otherwise only the listed paths count, compared
        // after slash conversion and without regard to case.
        HashSet<string>? allowed = paths?.Select(ToForwardSlashes).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Answers 404 when no tracked change matches, before any file is hashed.
        if (!tracker.LoadChanges().Any(c => allowed == null || allowed.Contains(ToForwardSlashes(c.Path))))
            return HttpResponse.Error(404, StringTable.GetString61(), StringTable.GetString521());

        (List<CommandRunner.Copy> copies, string[] missing) = PlanRestore(install, tracker, allowed?.ToArray());
        // PlanRestore has already untracked the changes it could not restore. The job runs only
        // when something can be copied back.
        if (copies.Count > 0)
        {
            CommandRunner.Result result = await RunInstallJobAsync(install, copies);
            if (!result.Ok)
                return HttpResponse.Error(500, StringTable.GetString505(), result.Error ?? StringTable.GetString522());
            // Entries are untracked only after a successful job. A failed job answers 500 and
            // keeps them.
            foreach (CommandRunner.Copy copy in copies)
                tracker.Untrack(copy.Target);
        }
        return HttpResponse.Json(new
        {
            restored = copies.Select(c => c.Target).ToArray(),
            missing = missing.ToArray(),
            backup = tracker.GetStatuses(),
        }, 200);
    }

    private static (List<CommandRunner.Copy> copies, string[] missing) PlanRestore(GameInstall install,
        ChangeTracker tracker, string[]? paths)
    {
        // Paths are normalised the same way on both sides, so a tracked path with backslashes
        // still matches a selection written with forward slashes.
        HashSet<string>? allowed = paths?.Select(NormalizeEntryPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var copies = new List<CommandRunner.Copy>();
        var missing = new List<string>();
        // The matching changes are collected in full before the loop, which untracks entries as it
        // goes.
        foreach (ChangeTracker.Change change in tracker.LoadChanges()
                     .Where(c => allowed == null || allowed.Contains(NormalizeEntryPath(c.Path))).ToList())
        {
            string? current;
            try
            {
                // Hashes the file as it is now. A file that cannot be read gives null.
                current = CommandRunner.Sha256(Path.Combine(install.Folder, change.Path.Replace('/', '\\')));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                current = null;
            }
            string backup = tracker.GetBackupPath(change.Path);
            // The backup is copied back only when the file still matches what was installed and
            // the backup exists. Otherwise the change is untracked, and listed as missing unless
            // the file already matches OriginalSha256.
            if (current == change.InstalledSha256 && File.Exists(backup))
            {
                copies.Add(new CommandRunner.Copy(backup, change.Path, CommandRunner.Sha256(backup)));
            }
            else
            {
                if (current != change.OriginalSha256)
                    missing.Add(change.Path);
                tracker.Untrack(change.Path);
            }
        }
        return (copies, missing.ToArray());
    }

    private async Task<CommandRunner.Result> RunInstallJobAsync(GameInstall install, List<CommandRunner.Copy> copies)
    {
        // In a sandbox, an install outside the temp folder fails here with a result rather than an
        // exception.
        if (!CanWriteTo(install))
            return new CommandRunner.Result(false, StringTable.GetString527(), Array.Empty<string>());
        // The game-file reader is disposed for the length of the job. The finally block rebuilds
        // it whether the job succeeded, failed or threw.
        _files?.Dispose();
        _files = null;
        try
        {
            return await CommandRunner.ApplyAsync(new CommandRunner.Job(install.Folder, copies.ToArray()));
        }
        catch (IOException ex)
        {
            // An IOException becomes a failed result carrying its message. Other exceptions
            // propagate once the reader has been rebuilt.
            return new CommandRunner.Result(false, StringTable.GetString528() + ex.Message + StringTable.GetString385(),
                Array.Empty<string>());
        }
        finally
        {
            _files = new GameFiles(install.Folder, _game);
        }
    }

    private HttpResponse SaveFile(string name, byte[] data)
    {
        // In a sandbox, the file is written without a dialog into a fixed folder under the sandbox
        // root. Only the file-name part of name is kept, and an existing file is overwritten.
        if (_sandboxRoot != null)
        {
            string folder = Path.Combine(_sandboxRoot, StringTable.GetString131());
            Directory.CreateDirectory(folder);
            string saved = Path.Combine(folder, Path.GetFileName(name));
            File.WriteAllBytes(saved, data);
            return HttpResponse.Json(new { path = saved }, 200);
        }
        // The dialog filter is built from the extension. For "report.csv" it starts with "CSV",
        // then table text and the extension. A name with no extension, or only a dot, uses a
        // generic filter.
        string extension = Path.GetExtension(name);
        using var dialog = new SaveFileDialog
        {
            FileName = Path.GetFileName(name),
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                StringTable.GetString132()),
            Filter = extension.Length <= 1
                ? StringTable.GetString133()
                : $"{extension.Substring(1).ToUpperInvariant()}{StringTable.GetString134()}{extension}{StringTable.GetString135()}{extension}{StringTable.GetString136()}",
            OverwritePrompt = true,
        };
        // A cancelled dialog answers 200 with cancelled set, not an error.
        if (dialog.ShowDialog(_owner) != DialogResult.OK)
            return HttpResponse.Json(new { cancelled = true }, 200);
        File.WriteAllBytes(dialog.FileName, data);
        return HttpResponse.Json(new { path = dialog.FileName }, 200);
    }

    /// <summary>
    /// Lists the installs that GameInstall.FindAll finds, marking as selected the one that is the
    /// detected install.
    /// </summary>
    private object[] FindGames() => ListCandidates(GameInstall.FindAll());

    private object[] ListCandidates(IReadOnlyList<GameCandidate> candidates) =>
        candidates.Select(Describe).ToArray();

    private object Describe(GameCandidate candidate) =>
        new
        {
            folder = candidate.Folder,
            legacy = candidate.Legacy,
            selected = _install != null && SamePath(candidate.Folder, _install.Folder),
        };

    /// <summary>
    /// Compares full paths without trailing backslashes and without regard to case. GetFullPath
    /// throws on an invalid path.
    /// </summary>
    private static bool SamePath(string first, string second) =>
        string.Equals(Path.GetFullPath(first).TrimEnd('\\'), Path.GetFullPath(second).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    private async Task<HttpResponse> SelectGameFolderAsync(string? path)
    {
        // With no path, a folder dialog asks for one, starting at the current install when there
        // is one.
        if (string.IsNullOrEmpty(path))
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = StringTable.GetString524(),
                UseDescriptionForTitle = true,
            };
            if (_install != null)
                dialog.InitialDirectory = _install.Folder;
            if (dialog.ShowDialog(_owner) != DialogResult.OK)
                return HttpResponse.Json(new { cancelled = true }, 200);
            path = dialog.SelectedPath;
        }
        // Enhanced installs are refused first, then any folder that GameInstall.IsLegacy rejects.
        // Only after both checks is the folder stored and saved.
        if (GameInstall.IsEnhanced(path))
            return HttpResponse.Error(400, StringTable.GetString501(), StringTable.GetString525());
        if (!GameInstall.IsLegacy(path))
            return HttpResponse.Error(400, StringTable.GetString501(), StringTable.GetString526());
        _gameFolder = Path.GetFullPath(path);
        SaveSettings();
        // A new detection replaces _detect and is awaited, so the returned status reflects the new
        // folder.
        await (_detect = StartDetect());
        return HttpResponse.Json(Status(), 200);
    }

    private async Task<HttpResponse> BrowseKeyFolderAsync()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = StringTable.GetString510(),
            UseDescriptionForTitle = true,
        };
        if (dialog.ShowDialog(_owner) != DialogResult.OK)
            return HttpResponse.Json(new { cancelled = true }, 200);
        // The folder must hold at least one file matching the table pattern at its top level;
        // subfolders are not searched.
        if (Directory.GetFiles(dialog.SelectedPath, StringTable.GetString511()).Length == 0)
            return HttpResponse.Error(400, StringTable.GetString501(), StringTable.GetString512());
        _keyFolder = dialog.SelectedPath;
        SaveSettings();
        await (_detect = StartDetect());
        return HttpResponse.Json(Status(), 200);
    }

    private async Task<HttpResponse> BrowseCodeWalkerFolderAsync()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = StringTable.GetString508(),
            UseDescriptionForTitle = true,
        };
        if (dialog.ShowDialog(_owner) != DialogResult.OK)
            return HttpResponse.Json(new { cancelled = true }, 200);
        // The chosen folder is passed to CodeWalkerMagic.Search. Its first result is stored, which
        // is not necessarily the chosen folder itself.
        string? found = CodeWalkerMagic.Search(new SingleItemList<string>(dialog.SelectedPath), 3).FirstOrDefault();
        if (found == null)
            return HttpResponse.Error(400, StringTable.GetString501(), StringTable.GetString509());
        _codeWalkerFolder = found;
        SaveSettings();
        await (_detect = StartDetect());
        return HttpResponse.Json(Status(), 200);
    }

    private void SaveSettings()
    {
        // Loads the current settings first, so settings this bridge does not set keep their saved
        // values.
        Forge.Desktop.Settings settings = Forge.Desktop.Settings.Load();
        settings.GameFolder = _gameFolder;
        settings.KeyFolder = _keyFolder;
        settings.CodeWalkerFolder = _codeWalkerFolder;
        settings.Save();
    }

    // Deletes the file, then every folder left empty up to the app's own root.
    private void DeleteAppFile(string relative)
    {
        // ResolveAppPath keeps the path inside the app folder. A missing file is not an error.
        string path = ResolveAppPath(relative);
        if (File.Exists(path))
            File.Delete(path);
        // Starting at the file's folder, the loop climbs while each folder is under the
        // table-named root, exists and is empty, deleting it. It stops at the first folder that
        // fails any of these tests.
        for (string? root = ResolveAppPath(StringTable.GetString137()), folder = Path.GetDirectoryName(path);
             folder != null &&
             (folder + StringTable.GetString67()).StartsWith(root + StringTable.GetString67(), StringComparison.OrdinalIgnoreCase) &&
             Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any();
             folder = Path.GetDirectoryName(folder))
            Directory.Delete(folder);
    }

    private string ResolveAppPath(string relative)
    {
        // Throws until detection has found the app folder.
        if (_fiveMApp == null)
            throw new DirectoryNotFoundException(StringTable.GetString138());
        string root = Path.GetFullPath(_fiveMApp).TrimEnd('\\') + StringTable.GetString67();
        string clean = relative.Replace('/', '\\').Trim('\\');
        // Unlike ResolveDataFile, an empty path is allowed here and names the app folder itself.
        // Segments go through IsDotSegment, which has no colon test; the prefix check below still
        // holds the result inside the root.
        if (clean.Length > 0 && clean.Split('\\').Any(IsDotSegment))
            throw new ArgumentException(StringTable.GetString139());
        string full = Path.GetFullPath(Path.Combine(root, clean));
        if (!(full.TrimEnd('\\') + StringTable.GetString67()).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(StringTable.GetString139());
        return full;
    }

    internal static byte[] LoadPublicKey()
    {
        // A missing embedded resource leaves key null, and null is passed on to
        // SignedIndex.PublicKey.
        string? key = null;
        using (Stream? stream = typeof(InstallBridge).Assembly.GetManifestResourceStream(StringTable.GetString141()))
        {
            if (stream != null)
                key = new StreamReader(stream).ReadToEnd();
        }
        return SignedIndex.PublicKey(key);
    }

    private static async Task<string> FetchPackFileAsync(string packName, string entryName, string? sha,
        CancellationToken cancellation = default)
    {
        // A digest, when given, must be exactly 64 hex characters, the length of a SHA-256 in hex.
        if (sha != null && (sha.Length != 64 || !sha.All(Uri.IsHexDigit)))
            throw new ArgumentException(StringTable.GetString471());
        string relative = StringTable.GetString507() + packName + StringTable.GetString87() + entryName;
        PackEntry entry = PackIndex.Value.Find(packName, entryName, sha)
            ?? throw new FileNotFoundException(relative + StringTable.GetString116());
        // Files the index says ship with the app are served from the app's own folder. If the file
        // is absent there, the download below runs instead.
        if (PackIndex.Value.Carries(packName, entry))
        {
            try
            {
                return ShippedFile(relative);
            }
            catch (FileNotFoundException)
            {
            }
        }
        // Downloads are addressed by the entry's SHA-256 and size, and the downloader returns a
        // local path.
        return await Downloader.FetchAsync(entry.Sha256, entry.Size, cancellation);
    }

    private static string ShippedFile(string relative)
    {
        // Keeps the path inside the app's shipped-files folder. Empty paths and IsDotSegment
        // segments are refused, the full path must start with the root, and the file must exist.
        string root = AppPaths.GetAppSubfolder(StringTable.GetString142())
            ?? throw new DirectoryNotFoundException(StringTable.GetString143());
        root = Path.GetFullPath(root).TrimEnd('\\') + StringTable.GetString67();
        string clean = relative.Replace('/', '\\').Trim('\\');
        if (clean.Length == 0 || clean.Split('\\').Any(IsDotSegment))
            throw new ArgumentException(StringTable.GetString144());
        string full = Path.GetFullPath(Path.Combine(root, clean));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(StringTable.GetString144());
        if (!File.Exists(full))
            throw new FileNotFoundException(relative + StringTable.GetString116());
        return full;
    }

    // A shipped file is served only when its SHA-256 matches the digest in the embedded index.
    private static async Task<HttpResponse> ReadSignedFileAsync(bool useAlternate)
    {
        using Stream? stream = typeof(InstallBridge).Assembly.GetManifestResourceStream(
            useAlternate ? StringTable.GetString514() : StringTable.GetString513());
        // The expected digest is one property of an embedded JSON resource. A missing resource or
        // an empty value answers 404.
        string? expected = stream != null
            ? JsonDocument.Parse(stream).RootElement.GetProperty(StringTable.GetString515()).GetString()
            : null;
        if (string.IsNullOrEmpty(expected))
            return HttpResponse.Error(404, StringTable.GetString61(), StringTable.GetString516());
        string? folder = AppPaths.GetAppSubfolder(StringTable.GetString142());
        string? path = folder != null
            ? Path.Combine(folder, useAlternate ? StringTable.GetString518() : StringTable.GetString517())
            : null;
        if (path == null || !File.Exists(path))
            return HttpResponse.Error(404, StringTable.GetString61(), StringTable.GetString519());
        byte[] data = await File.ReadAllBytesAsync(path);
        // The file's SHA-256 is compared as lower-case hex with ordinal equality. A mismatch
        // answers 409 and the bytes are not served.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant() == expected
            ? HttpResponse.Bytes(data)
            : HttpResponse.Error(409, StringTable.GetString142(), StringTable.GetString520());
    }

    private string[] ListAppFolder(string relative)
    {
        // An empty path lists the app folder itself.
        return ListNames(relative.Length == 0 ? ResolveAppPath(StringTable.GetString40()) : ResolveAppPath(relative));
    }

    private static string[] ListNames(string folder)
    {
        // A missing folder lists as empty. Files and folders come back together as bare names, in
        // the order the file system returns them.
        if (!Directory.Exists(folder))
            return Array.Empty<string>();
        return Directory.EnumerateFileSystemEntries(folder).Select(p => Path.GetFileName(p)).ToArray();
    }

    /// <summary>
    /// The bridge's router: the path after the API prefix names one handler, which is handed the
    /// request's query and body. An unknown route is 404.
    /// </summary>
    public async Task<HttpResponse> HandleRequestAsync(string method, Uri uri, byte[] body)
    {
        // The route is whatever follows the fixed prefix, cut by length alone, so every path
        // handed in must begin with that prefix.
        string route = uri.AbsolutePath.Substring(StringTable.GetString395().Length);
        // The table is built on the first request and reused afterwards; its handlers close over
        // this instance.
        _routes ??= Routes();
        // The query string is parsed into a collection for the handler. An unknown route answers
        // 404 naming the route.
        return _routes.TryGetValue(route, out Func<NameValueCollection, byte[], Task<HttpResponse>>? handler)
            ? await handler(System.Web.HttpUtility.ParseQueryString(uri.Query), body)
            : HttpResponse.Error(404, StringTable.GetString61(), StringTable.GetString547() + route);
    }

    private Dictionary<string, Func<NameValueCollection, byte[], Task<HttpResponse>>>? _routes;

    private Dictionary<string, Func<NameValueCollection, byte[], Task<HttpResponse>>> Routes()
    {
        static Task<HttpResponse> Done(object value) => Task.FromResult(HttpResponse.Json(value, 200));
        static Task<HttpResponse> Raw(byte[] data) => Task.FromResult(HttpResponse.Bytes(data));
        // A missing query argument gives the table default rather than null.
        static string Arg(NameValueCollection q) => q[StringTable.GetString541()] ?? StringTable.GetString40();
        static string? Job(NameValueCollection q) => q[StringTable.GetString542()];
        // Runs with the job's token and ends the job after, so a cancelled id can be used again.
        static async Task<HttpResponse> InJob(NameValueCollection q, Func<CancellationToken, Task<HttpResponse>> run)
        {
            // A request without a job id uses the table default as its id.
            string job = Job(q) ?? StringTable.GetString40();
            try { return await run(BackgroundJobs.TokenOf(job)); }
            finally { BackgroundJobs.End(job); }
        }
        // One acknowledgment object is shared by every route that only confirms.
        var ok = new { ok = true };
        // Keys are table entries 145 to 197, grouped as the comments show, and exceptions from
        // handlers are not caught here. The first status route starts detection only when none
        // exists and awaits it, while the next one always starts a fresh detection. The drive
        // search, pack fetch and update routes run under InJob, so the cancel route can stop them
        // by job id.
        return new(StringComparer.Ordinal)
        {
            // window
            [StringTable.GetString145()] = async (_, _) => { await (_detect ??= StartDetect()); return HttpResponse.Json(Status(), 200); },
            [StringTable.GetString146()] = async (_, _) => { await (_detect = StartDetect()); return HttpResponse.Json(Status(), 200); },
            [StringTable.GetString147()] = (_, _) => { QuitRequested?.Invoke(); return Done(ok); },
            [StringTable.GetString148()] = (_, _) => { ShowRequested?.Invoke(); return Done(ok); },
            [StringTable.GetString149()] = (q, _) =>
            {
                // bool.TryParse accepts true in any letter case. A missing or unparsable flag sets
                // HoldOnClose to false.
                HoldOnClose = bool.TryParse(q[StringTable.GetString546()], out bool hold) && hold;
                return Done(ok);
            },
            [StringTable.GetString150()] = (_, b) => { CheckDone?.Invoke(Encoding.UTF8.GetString(b)); return Done(ok); },
            [StringTable.GetString151()] = (q, _) => SelftestShot?.Invoke(Arg(q))
                ?? Task.FromResult(HttpResponse.Error(404, StringTable.GetString61(), StringTable.GetString391())),
            [StringTable.GetString152()] = (q, _) => { HostForm.OpenExternalUrl(Arg(q)); return Done(ok); },
            [StringTable.GetString153()] = (q, b) => Task.FromResult(SaveFile(Arg(q), b)),
            [StringTable.GetString154()] = (_, _) => Done(ProcessStatus()),
            // game
            [StringTable.GetString155()] = (_, _) => Done(FindGames()),
            [StringTable.GetString156()] = (q, _) => InJob(q, async stop =>
                HttpResponse.Json(ListCandidates(await Task.Run(() => GameInstall.SearchDrives(null, 6, stop))), 200)),
            [StringTable.GetString157()] = (q, _) => SelectGameFolderAsync(q[StringTable.GetString541()]),
            [StringTable.GetString158()] = (_, _) => BrowseKeyFolderAsync(),
            [StringTable.GetString159()] = (_, _) => BrowseCodeWalkerFolderAsync(),
            [StringTable.GetString160()] = (q, _) => Done(Files().List(Arg(q))),
            [StringTable.GetString161()] = (_, b) => Raw(ReadBatch(b)),
            [StringTable.GetString162()] = (q, _) => Raw(ReadArchiveEntry(Arg(q))),
            [StringTable.GetString163()] = (q, _) => Task.FromResult(IndexGame(Arg(q))),
            [StringTable.GetString164()] = (q, b) => DiffArchiveAsync(Arg(q), b),
            [StringTable.GetString165()] = (_, b) => InstallPackAsync(b),
            [StringTable.GetString166()] = (_, b) =>
                RestoreFilesAsync(b.Length == 0 ? null : JsonSerializer.Deserialize<string[]>(b, Json)),
            [StringTable.GetString167()] = (_, _) => Done(new ChangeTracker(
                (_install ?? throw new DirectoryNotFoundException(StringTable.GetString101())).Folder).GetStatuses()),
            // live files
            [StringTable.GetString168()] = async (q, _) => LiveFilePath(Arg(q)) is { } live && File.Exists(live)
                ? HttpResponse.Bytes(await File.ReadAllBytesAsync(live))
                : HttpResponse.Error(404, StringTable.GetString61(), StringTable.GetString480()),
            [StringTable.GetString169()] = (q, b) => WriteLiveFileAsync(Arg(q), b),
            [StringTable.GetString170()] = (q, _) => RestoreLiveFileAsync(Arg(q)),
            // the FiveM app folder
            [StringTable.GetString171()] = (q, _) => Done(ListAppFolder(Arg(q))),
            [StringTable.GetString172()] = (q, _) => ReadStampedAsync(ResolveAppPath(Arg(q))),
            [StringTable.GetString173()] = (q, b) => WriteStampedAsync(ResolveAppPath(Arg(q)), b),
            [StringTable.GetString174()] = (q, _) =>
            {
                // The path is resolved twice, once inside DeleteAppFile and once here. Forgetting
                // the stamp means a later write is not judged against the deleted file.
                DeleteAppFile(Arg(q));
                _stamps.Forget(ResolveAppPath(Arg(q)));
                return Done(ok);
            },
            [StringTable.GetString175()] = (q, _) => Done(new { sha256 = Hashes.Of(ResolveAppPath(Arg(q))) }),
            [StringTable.GetString176()] = (q, _) => InJob(q, async stop =>
            {
                // The target is resolved before any download, so a bad path fails without network
                // use. The licence key is reloaded and set on the shared downloader for each
                // fetch.
                string target = ResolveAppPath(Arg(q));
                Downloader.Key = LicenseKeyStore.Load();
                string source = await FetchPackFileAsync(q[StringTable.GetString543()] ?? StringTable.GetString40(),
                    q[StringTable.GetString544()] ?? StringTable.GetString40(), q[StringTable.GetString545()], stop);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The source is copied to a side file under the job's token and then moved over
                // the target. Stamping it lets the next stamped write to that file pass.
                long bytes = await FileCopy.ToPartAsync(source, target + StringTable.GetString57(), stop);
                File.Move(target + StringTable.GetString57(), target, true);
                _stamps.Saw(target);
                return HttpResponse.Json(new { bytes }, 200);
            }),
            // data files
            [StringTable.GetString177()] = (q, _) => ReadStampedAsync(ResolveDataFile(Arg(q))),
            [StringTable.GetString178()] = (q, b) => WriteStampedAsync(ResolveDataFile(Arg(q)), b),
            [StringTable.GetString179()] = (q, _) => Done(ListNames(ResolveDataFile(Arg(q), true))),
            [StringTable.GetString180()] = (q, _) =>
            {
                // File.Delete does not throw for a missing file, so deleting an absent data file
                // still answers ok.
                string path = ResolveDataFile(Arg(q));
                File.Delete(path);
                _stamps.Forget(path);
                return Done(ok);
            },
            // packs
            [StringTable.GetString181()] = (_, _) => Raw(PackIndex.Value.Active.Json),
            [StringTable.GetString182()] = async (_, _) =>
                HttpResponse.Json(await PackIndex.Value.RefreshAsync(Http, PacksUrl,
                    LicenseKeyStore.Load() ?? StringTable.GetString40(), true), 200),
            [StringTable.GetString183()] = (_, _) =>
                Done(Downloader.Kept().Select(k => new { sha256 = k.Sha256, size = k.Size }).ToArray()),
            [StringTable.GetString184()] = (_, b) =>
                Done(new { freed = Downloader.Drop(JsonSerializer.Deserialize<string[]>(b, Json) ?? []) }),
            [StringTable.GetString185()] = (_, _) => Done(new { done = Downloader.Progress.Done, of = Downloader.Progress.Of }),
            [StringTable.GetString186()] = (q, _) => { BackgroundJobs.Cancel(Job(q) ?? StringTable.GetString40()); return Done(ok); },
            [StringTable.GetString187()] = (_, _) => ReadSignedFileAsync(false),
            [StringTable.GetString188()] = (_, _) => ReadSignedFileAsync(true),
            // account
            [StringTable.GetString189()] = (_, _) => Done(AccountManager.GetAccountStatus()),
            [StringTable.GetString190()] = async (_, _) => HttpResponse.Json(await AccountManager.StartLinkAsync(), 200),
            [StringTable.GetString191()] = async (_, _) => HttpResponse.Json(await AccountManager.PollLinkAsync(), 200),
            [StringTable.GetString192()] = async (_, _) => { await AccountManager.SignOutAsync(); return HttpResponse.Json(ok, 200); },
            [StringTable.GetString193()] = async (_, b) =>
                new HttpResponse(200, StringTable.GetString93(), Encoding.UTF8.GetBytes(await AccountManager.ExportDataAsync(b))),
            // licence
            [StringTable.GetString194()] = async (_, _) =>
            {
                // The lease outcome is flattened into JSON, with the answer sent as its enum name.
                Forge.Engine.License.LeaseOutcome outcome = await LicenseService.AcquireLeaseAsync();
                return HttpResponse.Json(new
                {
                    remove = outcome.Decision.Remove,
                    why = outcome.Decision.Why,
                    answer = outcome.Answer.ToString(),
                    leaseEnds = outcome.LeaseEnds,
                }, 200);
            },
            // updates
            [StringTable.GetString195()] = async (_, _) => HttpResponse.Json(await AppUpdater.GetUpdateStatusAsync(), 200),
            [StringTable.GetString196()] = (q, _) => InJob(q, async stop =>
            {
                // Download and apply run under the job's token, and the reply is an acknowledgment
                // sent after both finish.
                await AppUpdater.DownloadAndApplyAsync(true, stop);
                return HttpResponse.Json(ok, 200);
            }),
            [StringTable.GetString197()] = (_, _) => Done(new { percent = AppUpdater.Percent }),
        };
    }

    /// <summary>A file's bytes, remembering its state so a later write can tell whether it changed.</summary>
    private async Task<HttpResponse> ReadStampedAsync(string path)
    {
        // Records the file's state in _stamps after reading. WriteStampedAsync later checks that
        // state through MayWrite.
        byte[] data = await File.ReadAllBytesAsync(path);
        _stamps.Saw(path);
        return HttpResponse.Bytes(data);
    }

    /// <summary>
    /// Writes a file read through the bridge, unless it changed since it was read (409); a side
    /// file is moved over it, and the new state is remembered.
    /// </summary>
    private async Task<HttpResponse> WriteStampedAsync(string path, byte[] data)
    {
        // MayWrite decides whether the write goes ahead; a refusal answers 409 and writes nothing.
        if (!_stamps.MayWrite(path))
            return HttpResponse.Error(409, StringTable.GetString461(), StringTable.GetString548());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The data goes to a side file that is then moved over the path. The stamp is refreshed
        // afterwards, so a following write of the same file passes.
        await File.WriteAllBytesAsync(path + StringTable.GetString57(), data);
        File.Move(path + StringTable.GetString57(), path, true);
        _stamps.Saw(path);
        return HttpResponse.Json(new { bytes = data.Length }, 200);
    }

    /// <summary>
    /// Only the game-file reader is released. The static clients, downloader and pack index live
    /// for the whole process.
    /// </summary>
    public void Dispose() => _files?.Dispose();

    /// <summary>
    /// Reads the shipped pack list through ShippedFile, so a missing list throws
    /// FileNotFoundException, and a null parse result throws InvalidDataException. The assembly
    /// version, or 0.0.0 when there is none, is passed along with the store folder and the public
    /// key.
    /// </summary>
    private static PackIndexStore CreatePackIndex() =>
        new(PackList.Parse(File.ReadAllBytes(ShippedFile(StringTable.GetString441())))
                ?? throw new InvalidDataException(StringTable.GetString444()),
            PacksStore, LoadPublicKey(),
            typeof(InstallBridge).Assembly.GetName().Version ?? new Version(0, 0, 0), null);

    /// <summary>
    /// Used by the downloader. It matches the setup prefix or the exact launcher name, but not the
    /// extra contained-text test that ProcessStates applies to the launcher.
    /// </summary>
    private static bool IsAnyProcessRunning() => Process.GetProcesses().Any(IsProcessMatch);

    private static bool IsProcessMatch(Process process)
    {
        try
        {
            // ProcessName throws InvalidOperationException for a process that has exited, which
            // counts as no match. Each Process is disposed whatever the outcome.
            return process.ProcessName.StartsWith(StringTable.GetString438(), StringComparison.OrdinalIgnoreCase) ||
                   process.ProcessName.Equals(StringTable.GetString437(), StringComparison.OrdinalIgnoreCase);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        finally
        {
            process.Dispose();
        }
    }

    private void Detect()
    {
        // A remembered folder wins when IsLegacy accepts it. Otherwise GameInstall.Find searches,
        // and its result may be null.
        _install = GameInstall.IsLegacy(_gameFolder)
            ? new GameInstall(Path.GetFullPath(_gameFolder!))
            : GameInstall.Find();
        // An override folder that does not exist leaves _fiveMApp null rather than triggering a
        // search.
        _fiveMApp = _fiveMAppOverride != null
            ? Directory.Exists(_fiveMAppOverride) ? Path.GetFullPath(_fiveMAppOverride) : null
            : GameInstall.FindFiveMApp();
        (_game, _report) = KeyLoader.Load(_install, _keyFolder, _codeWalkerFolder, true, default);
        // The new reader is assigned before the old one is disposed, so _files never refers to a
        // disposed reader. It is null when no install was found.
        GameFiles? old = _files;
        _files = _install == null ? null : new GameFiles(_install.Folder, _game);
        old?.Dispose();
    }

    internal static bool AnyProcessMatches(Func<string, bool> predicate) =>
        Process.GetProcesses().Any(process =>
        {
            try
            {
                // The same exited-process rule applies here: InvalidOperationException counts as
                // no match, and every Process is disposed.
                return predicate(process.ProcessName);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                process.Dispose();
            }
        });

    /// <summary>
    /// Turns backslashes into forward slashes and trims slashes at both ends, so "\\a\\b\\" becomes
    /// "a/b".
    /// </summary>
    internal static string ToForwardSlashes(string path) => path.Replace('\\', '/').Trim('/');

    /// <summary>
    /// Applies the same conversion as ToForwardSlashes. PlanRestore uses it to match tracked paths
    /// against a selection.
    /// </summary>
    internal static string NormalizeEntryPath(string path) => path.Replace('\\', '/').Trim('/');

    /// <summary>
    /// A segment is unsafe when it is empty, equals either of two table strings, or contains a
    /// colon, which Windows paths use for drive letters and stream names.
    /// </summary>
    private static bool IsUnsafeSegment(string segment) =>
        segment.Length == 0 || segment == StringTable.GetString375() || segment == StringTable.GetString376() ||
        segment.Contains(':');

    /// <summary>
    /// Applies the same test as IsUnsafeSegment but without the colon check.
    /// </summary>
    private static bool IsDotSegment(string segment) =>
        segment.Length == 0 || segment == StringTable.GetString375() || segment == StringTable.GetString376();

    /// <summary>
    /// Archive is the archive's path inside the install, File is the entry path inside that
    /// archive, and Data is the pack zip entry holding the new bytes.
    /// </summary>
    private sealed record InstallFile(string Archive, string File, string Data);

    /// <summary>
    /// Label is stored with each installed target. Original makes BuildPatchedCopies patch the
    /// tracked backup. Restore lists tracked paths to put back in the same job.
    /// </summary>
    private sealed record InstallManifest(string Label, InstallFile[] Files, bool Original = false,
        string[]? Restore = null);
}
