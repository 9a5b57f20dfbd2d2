/*
 * Holds a map of UI file paths to SHA-256 hashes and checks files against it; with no map loaded,
 * every check passes. The map starts from an embedded JSON resource and LoadUiManifest can replace
 * it later, while Packaged and Serial stay as set when the type was initialized. ResourceServer
 * calls VerifyFile for each file it serves.
 */
using Forge.Engine;
using Forge.Engine.Cloud;
using Strings;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace App;

internal static class IntegrityChecker
{
    /// <summary>
    /// 組込みの UI の一覧を持って起動したか。
    /// </summary>
    public static bool Packaged => packaged;

    /// <summary>
    /// 組込み UI の規格番号。
    /// </summary>
    public static long Serial => serial;

    private static long ReadSerial()
    {
        using var met = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString344());

        // A missing resource, or text that doesn't parse as a long, yields 0.
        return met is not null && long.TryParse(new StreamReader(met).ReadToEnd().Trim(), out var n)
            ? n
            : 0;
    }

    /// <summary>
    /// クラウドから受け取った UI の束に据える。名寄せは読み込む側の作法と揃う。
    /// </summary>
    public static void LoadUiManifest(UiSet set)
        => manifest = set.Files.ToDictionary(f => NormalizePath(f.Path), f => f.Sha256.ToUpperInvariant());

    private static Dictionary<string, string> LoadEmbeddedManifest()
    {
        using var met = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString345());

        return met is null
            ? null
            : JsonSerializer.Deserialize<Dictionary<string, string>>(met);
    }

    /// <summary>
    /// Makes lookups ignore separator style and case, so Sub\\App.JS becomes sub/app.js.
    /// </summary>
    private static string NormalizePath(string x)
        => x.Replace('\\', '/').ToLowerInvariant();

    /// <summary>
    /// UI のファイルを実体から作り直したハッシュで照らす。
    /// 一覧が無いときは通す。
    /// </summary>
    public static bool VerifyFile(string supplied, byte[] bytes)
        => manifest is null
        || (manifest.TryGetValue(NormalizePath(supplied), out var expected)
            && expected == Convert.ToHexString(SHA256.HashData(bytes)));

    /// <summary>
    /// 一覧と合わないファイル、または一覧にあって見当たらないファイルの名を返す。
    /// </summary>
    public static string FindModifiedFile(string root)
    {
        if (manifest is null)
        {
            return null;
        }

        var seen = new HashSet<string>();

        // Every file under root that matches the table's pattern is hashed. The first one that
        // fails, including one absent from the map, is returned as its path relative to root.
        foreach (var full in Directory.EnumerateFiles(root, StringTable.GetString346(), SearchOption.AllDirectories))
        {
            var supplied = Path.GetRelativePath(root, full);

            if (!VerifyFile(supplied, File.ReadAllBytes(full)))
            {
                return supplied;
            }

            _ = seen.Add(NormalizePath(supplied));
        }

        // Next comes the first map key never seen on disk, in its normalized form; null means
        // everything matched.
        return manifest.Keys.FirstOrDefault(supplied => !seen.Contains(supplied));
    }

    /// <summary>
    /// 組込みの UI で動くときは、UI の差し替えに使う設定を外す。
    /// </summary>
    public static LaunchOptions ClearDevOverrides(LaunchOptions i)
    {
        if (manifest is null)
        {
            return i;
        }

        // The three variables are cleared for this process, and UiFolder and DevUrl are nulled in
        // a copy of the options, only when a map is loaded.
        foreach (var name in new[]
        {
            StringTable.GetString347(),
            StringTable.GetString348(),
            StringTable.GetString349(),
        })
        {
            Environment.SetEnvironmentVariable(name, null);
        }

        return i with { UiFolder = null, DevUrl = null };
    }

    /// <summary>
    /// Static initializers run in textual order, so manifest is loaded before packaged reads it. A
    /// later LoadUiManifest leaves packaged unchanged.
    /// </summary>
    private static Dictionary<string, string> manifest = LoadEmbeddedManifest();
    private static readonly bool packaged = manifest != null;
    private static readonly long serial = ReadSerial();
}
