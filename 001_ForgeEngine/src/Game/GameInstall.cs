using Microsoft.Win32;
using System.IO;

namespace Forge.Engine.Game;

/// <summary>
/// A folder that holds a copy of the game, and whether that copy is the Legacy edition.
/// </summary>
public sealed record GameCandidate(string Folder, bool Legacy);

/// <summary>
/// The copy of the game that Forge will touch.
/// </summary>
public sealed record GameInstall(string Folder)
{
    public string ExePath => Path.Combine(Folder, "GTA5.exe");

    /// <summary>The Legacy edition: the exe and its update archive, without the Enhanced exe.</summary>
    public static bool IsLegacy(string folder) =>
        !string.IsNullOrEmpty(folder)
        && File.Exists(Path.Combine(folder, "GTA5.exe"))
        && File.Exists(Path.Combine(folder, "update", "update.rpf"))
        && !File.Exists(Path.Combine(folder, "gta5_enhanced.exe"));

    /// <summary>The Enhanced Edition itself.</summary>
    public static bool IsEnhanced(string folder) =>
        !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, "gta5_enhanced.exe"));

    /// <summary>
    /// The first Legacy copy that <see cref="FindAll"/> finds, or none.
    /// </summary>
    public static GameInstall? Find() =>
        FindAll().Where(c => c.Legacy).Select(c => new GameInstall(c.Folder)).FirstOrDefault();

    /// <summary>
    /// Every copy of the game found in the known places, Legacy or Enhanced. Each full
    /// path is looked at once, and the Legacy copies come first.
    /// </summary>
    public static IReadOnlyList<GameCandidate> FindAll()
    {
        // Full paths are compared without case, as Windows paths are, so the same folder reached
        // by two spellings is checked only once.
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var games = new List<GameCandidate>();

        foreach (var raw in Candidates())
        {
            string folder;
            try
            {
                // Trailing separators are removed so that "D:\GTAV\" and "D:\GTAV" become one key
                // in the set.
                folder = Path.GetFullPath(raw).TrimEnd('\\', '/');
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A malformed record, such as a registry value holding illegal path characters, is
                // skipped instead of stopping the search.
                continue;
            }

            // The same folder is often named by several sources; only the first one is kept.
            if (!folders.Add(folder))
            {
                continue;
            }

            // Legacy is tested first: a folder holding both exes is never Legacy, because IsLegacy
            // rules out the Enhanced exe, so it lands in the Enhanced branch.
            if (IsLegacy(folder))
            {
                games.Add(new GameCandidate(folder, true));
            }
            else if (IsEnhanced(folder))
            {
                games.Add(new GameCandidate(folder, false));
            }
        }

        // OrderBy is stable, so within each edition the order of Candidates is kept, and Find
        // returns the highest-priority Legacy source.
        return games.OrderBy(c => c.Legacy ? 0 : 1).ToList();
    }

    /// <summary>
    /// Walks the folders breadth-first, down to <paramref name="depth"/> levels, and
    /// keeps every folder that holds the game. The Legacy copies come first.
    /// </summary>
    /// <remarks>
    /// A folder is recognised by its contents, not its name. System and build folders
    /// are never opened. <paramref name="roots"/> defaults to the fixed drives.
    /// </remarks>
    public static IReadOnlyList<GameCandidate> SearchDrives(
        IEnumerable<string>? roots = null, int depth = 6, CancellationToken cancel = default)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var games = new List<GameCandidate>();

        // System folders and reparse points (junctions, symlinks) are skipped, so the walk cannot
        // loop through a junction or enter protected system areas.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
        };

        var queue = new Queue<(string Folder, int Depth)>();
        foreach (var root in roots ?? FixedDrives())
        {
            queue.Enqueue((root, 0));
        }

        // On cancellation the games found so far are still returned, sorted.
        while (queue.Count > 0 && !cancel.IsCancellationRequested)
        {
            var (folder, d) = queue.Dequeue();
            if (IsLegacy(folder) || IsEnhanced(folder))
            {
                // A game folder is not walked further, since a copy is not expected to hold
                // another.
                if (seen.Add(folder.TrimEnd('\\', '/')))
                {
                    games.Add(new GameCandidate(folder.TrimEnd('\\', '/'), IsLegacy(folder)));
                }

                // A game folder reached a second time is not walked either.
                continue;
            }

            // With the default depth of 6, a folder six levels below a root is checked but not
            // opened.
            if (d >= depth)
            {
                continue;
            }

            IEnumerable<string> children;
            try
            {
                // ToList forces enumeration inside the try, so errors from a lazy enumerator are
                // caught here.
                children = Directory.EnumerateDirectories(folder, "*", options).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                continue;
            }

            foreach (var child in children)
            {
                // SkipDirs is matched on the folder's own name at any depth, so a "Temp" or
                // "Microsoft" folder anywhere is pruned.
                if (!SkipDirs.Contains(Path.GetFileName(child)))
                {
                    queue.Enqueue((child, d + 1));
                }
            }
        }

        return games.OrderBy(c => c.Legacy ? 0 : 1).ToList();
    }

    // Folders that never hold a game.
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "$Recycle.Bin", "$WinREAgent", "System Volume Information", "Recovery",
        "PerfLogs", "Config.Msi", "MSOCache", "WindowsApps", "WinSxS", "node_modules", ".git",
        "Microsoft", "Microsoft.NET", "dotnet", "Temp", "AppData", "Package Cache", "Installer",
    };

    // The folder names the game is installed under.
    private static readonly string[] GameNames =
        ["Grand Theft Auto V Legacy", "Grand Theft Auto V", "GTAV", "GTA V", "GTA5"];

    /// <summary>
    /// Every folder that may hold the game, in the order they are asked. A folder may
    /// be empty or stale, which is why the answer is a list and not a path.
    /// </summary>
    /// <remarks>
    /// Every folder is checked by <see cref="IsLegacy"/> and <see cref="IsEnhanced"/>
    /// afterwards.
    /// </remarks>
    private static IEnumerable<string> Candidates()
    {
        // FiveM's record of the game folder comes first.
        var fiveM = FindFiveMApp();
        // This runs on every OS; when the ini or its IVPath is missing, the source is simply
        // skipped.
        if (fiveM is not null &&
            ReadText(Path.Combine(fiveM, "CitizenFX.ini")) is { } ini &&
            IvPathOf(ini) is { } fromFive)
        {
            yield return fromFive;
        }

        if (OperatingSystem.IsWindows())
        {
            foreach (var (key, value) in new (string Key, string Value)[]
            {
                // Rockstar Launcher's own records
                (@"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V", "InstallFolder"),
                (@"SOFTWARE\WOW6432Node\Rockstar Games\GTAV Legacy", "InstallFolder"),
                (@"SOFTWARE\WOW6432Node\Rockstar Games\GTAV", "InstallFolderSteam"),
                (@"SOFTWARE\WOW6432Node\Rockstar Games\GTAV", "InstallFolderEpic"),
                (@"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V Legacy", "InstallFolder"),
                (@"SOFTWARE\Rockstar Games\Grand Theft Auto V", "InstallFolder"),
                (@"SOFTWARE\Rockstar Games\Grand Theft Auto V Legacy", "InstallFolder"),
            })
            {
                // One key is listed twice, which is harmless, since FindAll dedupes the folders.
                if (RegValue(Registry.LocalMachine, key, value) is { } found)
                {
                    yield return found;
                }
            }

            // Steam, and every library it lists
            var steam = RegValue(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath")
                ?? RegValue(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
            if (steam is not null)
            {
                // The Steam folder itself is a library, and libraryfolders.vdf usually lists it
                // again; duplicates collapse in FindAll.
                var libraries = new List<string> { steam };
                if (ReadText(Path.Combine(steam, "steamapps", "libraryfolders.vdf")) is { } vdf)
                {
                    libraries.AddRange(SteamLibraries(vdf));
                }

                foreach (var lib in libraries)
                {
                    foreach (var name in GameNames)
                    {
                        yield return Path.Combine(lib, "steamapps", "common", name);
                    }
                }
            }

            // Epic's launcher keeps one manifest per installed game
            var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");
            foreach (var item in SafeFiles(manifests, "*.item"))
            {
                if (ReadText(item) is { } json && EpicLocationOf(json) is { } loc)
                {
                    yield return loc;
                }
            }

            // Where the installers recorded themselves
            foreach (var loc in UninstallLocations())
            {
                yield return loc;
            }
        }

        // On a system where a special folder is unknown, GetFolderPath returns an empty string,
        // and these become relative paths that GetFullPath resolves against the current directory.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFiles86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Path.Combine(programFiles, "Rockstar Games", "Grand Theft Auto V Legacy");
        yield return Path.Combine(programFiles, "Rockstar Games", "Grand Theft Auto V");
        yield return Path.Combine(programFiles86, "Steam", "steamapps", "common", "Grand Theft Auto V Legacy");
        yield return Path.Combine(programFiles86, "Steam", "steamapps", "common", "Grand Theft Auto V");
        yield return Path.Combine(programFiles, "Epic Games", "GTAV");

        // Every fixed drive, under the usual folders and the usual names.
        foreach (var drive in FixedDrives())
        {
            foreach (var under in new[]
            {
                "", "Games", "Game", "Program Files", "Program Files (x86)",
                "Rockstar Games", @"Games\Rockstar Games", @"Program Files\Rockstar Games",
                @"SteamLibrary\steamapps\common", @"Steam\steamapps\common",
                @"Program Files (x86)\Steam\steamapps\common", @"Games\SteamLibrary\steamapps\common",
                @"Games\Steam\steamapps\common", @"Epic Games", @"Program Files\Epic Games", @"Games\Epic Games",
            })
            {
                foreach (var name in GameNames)
                {
                    // An empty "under" puts the game name straight under the drive root, such as
                    // "C:\GTAV".
                    yield return Path.Combine(drive, under, name);
                }
            }
        }
    }

    /// <summary>
    /// The game folder that FiveM's ini names under <c>IVPath</c>.
    /// </summary>
    public static string? IvPathOf(string ini)
    {
        // Splitting on '\n' alone leaves a '\r' on CRLF lines, which the Trim then removes.
        foreach (var line in ini.Split('\n'))
        {
            var t = line.Trim();
            if (!t.StartsWith("IVPath=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // 7 is the length of "IVPath=".
            var v = t[7..].Trim();
            if (v.Length > 0)
            {
                // A blank IVPath line is skipped, and a later line with a value is used.
                return v.TrimEnd('\\', '/');
            }
        }

        return null;
    }

    /// <summary>The <c>path</c> of every Steam library the file lists.</summary>
    public static IEnumerable<string> SteamLibraries(string vdf) =>
        System.Text.RegularExpressions.Regex
            .Matches(vdf, @"""path""\s+""([^""]+)""")
            .Select(m => m.Groups[1].Value.Replace(@"\\", @"\"));

    /// <summary>One <c>.item</c> manifest's install folder, or none unless it names the game and has a folder.</summary>
    public static string? EpicLocationOf(string item)
    {
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(item);
            var root = json.RootElement;
            // A missing or null DisplayName counts as an empty name, so the manifest is rejected.
            var name = root.TryGetProperty("DisplayName", out var dn) ? dn.GetString() ?? "" : "";
            if (!name.Contains("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A non-string name or folder makes GetString throw InvalidOperationException, caught
            // below as none.
            return root.TryGetProperty("InstallLocation", out var loc) && loc.GetString() is { Length: > 0 } s
                ? s.TrimEnd('\\', '/')
                : null;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The install folder the installer recorded for each of its installs of the
    /// game, by the display name each one carries, in either hive.
    /// </summary>
    /// <remarks>
    /// A key that throws on opening is skipped: an entry can be half-removed, or its
    /// key may not be readable by this account.
    /// </remarks>
    private static IEnumerable<string> UninstallLocations()
    {
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        RegistryKey[] hives = [Registry.LocalMachine, Registry.CurrentUser];
        foreach (var hive in hives)
        {
            string[] roots =
            [
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            ];
            foreach (var root in roots)
            {
                RegistryKey? parent = null;
                string[] subKeys;
                try
                {
                    parent = hive.OpenSubKey(root);
                    // A missing Uninstall root yields no subkeys rather than an error.
                    subKeys = parent?.GetSubKeyNames() ?? [];
                }
                catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                    // The key may have opened before GetSubKeyNames threw, so it is disposed here,
                    // since the using below is never reached.
                    parent?.Dispose();
                    continue;
                }

                using (parent)
                {
                    foreach (var name in subKeys)
                    {
                        string? location = null;
                        try
                        {
                            // A subkey removed since its name was listed gives null, and the entry
                            // is skipped.
                            using var entry = parent!.OpenSubKey(name);
                            var display = entry?.GetValue("DisplayName") as string;
                            if (display?.Contains("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                location = entry!.GetValue("InstallLocation") as string;
                            }
                        }
                        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                        {
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(location))
                        {
                            continue;
                        }

                        // Installers sometimes store the path quoted or padded, so the spaces,
                        // quotes and trailing separators are all removed.
                        yield return location.Trim().Trim('"').TrimEnd('\\', '/');
                    }
                }
            }
        }
    }

    private static string? RegValue(RegistryKey hive, string key, string value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var k = hive.OpenSubKey(key);
            // An empty or non-string value, such as a DWORD, counts as absent.
            return k?.GetValue(value) is string s && s.Length > 0 ? s.TrimEnd('\\', '/') : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static string? ReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static IEnumerable<string> SafeFiles(string dir, string pattern)
    {
        try
        {
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static IEnumerable<string> FixedDrives()
    {
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (IOException)
        {
            yield break;
        }

        foreach (var d in drives)
        {
            bool ok;
            try
            {
                // IsReady, and DriveType on some drives, may throw; such a drive is skipped
                // instead of ending the list.
                ok = d.DriveType == DriveType.Fixed && d.IsReady;
            }
            catch (IOException)
            {
                ok = false;
            }

            if (ok)
            {
                yield return d.RootDirectory.FullName;
            }
        }
    }

    /// <summary>
    /// FiveM's app data folder: the last run location the registry records, or else
    /// the default folder under the local application data.
    /// </summary>
    public static string? FindFiveMApp()
    {
        if (OperatingSystem.IsWindows())
        {
            string? reg = null;
            try
            {
                reg = Registry.CurrentUser.OpenSubKey(@"Software\CitizenFX\FiveM")?.GetValue("Last Run Location") as string;
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
            }

            // A recorded location that no longer exists falls through to the default folder.
            if (!string.IsNullOrEmpty(reg) && Directory.Exists(reg))
            {
                return reg.TrimEnd('\\', '/');
            }
        }

        var fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.app");
        return Directory.Exists(fallback) ? fallback : null;
    }
}
