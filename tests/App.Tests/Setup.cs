using System.Runtime.CompilerServices;

namespace App.Tests;

static class Setup
{
    /// <summary>AppPaths.DataFolder resolves under the local data folder: a fresh one, before any test.</summary>
    [ModuleInitializer]
    internal static void FreshDataFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder());

    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "app-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
