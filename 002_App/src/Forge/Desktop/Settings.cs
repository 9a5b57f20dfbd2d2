/*
 * Holds three folder paths and reads and writes them as indented JSON in a file under the app's
 * data folder.
 */
using System.IO;
using System.Text.Json;
using App;
using Strings;

namespace Forge.Desktop;

internal sealed class Settings
{
    public string GameFolder { get; set; }

    public string KeyFolder { get; set; }

    public string CodeWalkerFolder { get; set; }

    private static string FilePath => Path.Combine(AppPaths.DataFolder, StringTable.GetString48());

    public static Settings Load()
    {
        try
        {
            // A missing file, a JSON null, or an unreadable or malformed file each yield default
            // settings with null folders, so loading never fails on a bad file.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings()
                : new Settings();
        }
        catch (Exception x) when (x is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Settings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(AppPaths.DataFolder);
        // Unlike Load, this catches no errors, so write failures reach the caller.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
