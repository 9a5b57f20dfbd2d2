/*
 * Collects the app's name constants and path lookups: the per-user data folder under local
 * application data, the data root for a self-test run, the install-folder search, and folders
 * beside the executable.
 */
using System.IO;
using Strings;

namespace App;

internal static class AppPaths
{
    public const string AppName = "DrariTec";
    public const string Domain = "forge.example";
    public const string BaseUrl = "https://forge.example";

    /// <summary>The one local data root.</summary>
    public static string DataFolder { get { return dataFolder; } }

    /// <summary>
    /// With no self-test folder the root sits inside DataFolder; otherwise it sits inside the
    /// self-test folder, which keeps test runs apart from normal data.
    /// </summary>
    public static string ResolveDataPath(string selftestFolder)
    {
        if (selftestFolder == null)
            return Path.Combine(DataFolder, StringTable.GetString41());
        return Path.Combine(selftestFolder, StringTable.GetString42());
    }

    /// <summary>Checks a given folder, else looks beside the executable, then up the parent chain.</summary>
    public static string FindInstallFolder(string folder)
    {
        // A folder the caller gives is accepted only if it holds the marker file, and no search
        // follows when it does not.
        if (folder != null)
        {
            if (!File.Exists(Path.Combine(folder, StringTable.GetString43()))) return null;
            return Path.GetFullPath(folder);
        }
        string beside = Path.Combine(AppContext.BaseDirectory, StringTable.GetString44());
        if (File.Exists(Path.Combine(beside, StringTable.GetString43()))) return beside;
        // Walks from the executable's folder up to the drive root and takes the first ancestor
        // that has the expected subfolder and also the marker file inside its other subfolder.
        for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            if (Directory.Exists(Path.Combine(d.FullName, StringTable.GetString45())) && File.Exists(Path.Combine(d.FullName, StringTable.GetString46(), StringTable.GetString43())))
                return Path.Combine(d.FullName, StringTable.GetString46());
        }
        return null;
    }

    /// <summary>A folder beside the executable, or null when it does not exist.</summary>
    public static string GetAppSubfolder(string name)
    {
        string dir = Path.Combine(AppContext.BaseDirectory, name);
        return Directory.Exists(dir) ? dir : null;
    }

    /// <summary>
    /// Set once when the class is first used; DataFolder only returns it, and callers create the
    /// directory themselves before writing.
    /// </summary>
    private static readonly string dataFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString47());
}
