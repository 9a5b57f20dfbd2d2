/*
 * Maps a WebView2 request URI to a file under one of several root folders and answers with the
 * file's bytes, with a 403 when IntegrityChecker rejects them, or with a 404. Roots are tried in
 * order, and the first one holding the file wins. The content type comes from a case-insensitive
 * extension table, with a default for unknown extensions.
 */
using Forge.Engine;
using Microsoft.Web.WebView2.Core;
using Strings;

namespace App;

internal static class ResourceServer
{
    public const string ContentSecurityPolicy = "Content-Security-Policy: default-src 'self'; script-src 'self' 'wasm-unsafe-eval'; style-src 'self'; img-src 'self' blob: data:; font-src 'self'; media-src 'self' blob:; connect-src 'self' blob: data:; worker-src 'self' blob:; frame-src 'self'; frame-ancestors 'self'; object-src 'none'; base-uri 'self'; form-action 'self'\r\nX-Content-Type-Options: nosniff";

    public static CoreWebView2WebResourceResponse BuildResponse(CoreWebView2Environment env, IReadOnlyList<string> roots, Uri uri)
    {
        // The path is unescaped before its leading slashes are trimmed. An empty result, as for
        // the site root, becomes the table's default file name.
        var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');

        if (relative.Length == 0)
        {
            relative = StringTable.GetString43();
        }

        foreach (var root in roots)
        {
            // Ending the prefix with exactly one separator keeps a sibling folder such as ui2 from
            // passing the check for a root named ui.
            var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(prefix, relative));

            // GetFullPath has already resolved any "..", so a request like ../x.txt lands outside
            // the root. That ends the search at once and answers 404 without trying later roots.
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (File.Exists(full))
            {
                return ServeFile(env, prefix, full);
            }
        }

        return env.CreateWebResourceResponse(new MemoryStream(), 404, StringTable.GetString310(), StringTable.GetString311());
    }

    private static CoreWebView2WebResourceResponse ServeFile(CoreWebView2Environment env, string root, string full)
    {
        var bytes = File.ReadAllBytes(full);

        // 検証した中身だけを渡す — 検めた後に触られても、触られた中身は渡らない。
        if (!IntegrityChecker.VerifyFile(Path.GetRelativePath(root, full), bytes))
        {
            return env.CreateWebResourceResponse(new MemoryStream(), 403, StringTable.GetString312(), StringTable.GetString311());
        }

        // Extensions not in ContentTypes get the table's default type.
        var type = ContentTypes.GetValueOrDefault(Path.GetExtension(full), StringTable.GetString94());

        return env.CreateWebResourceResponse(new MemoryStream(bytes), 200,
            StringTable.GetString313(), StringTable.GetString314() + type + StringTable.GetString315());
    }

    /// <summary>拡張子ごとの種別。</summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.GetString316()] = StringTable.GetString317(),
        [StringTable.GetString318()] = StringTable.GetString319(), [StringTable.GetString320()] = StringTable.GetString319(),
        [StringTable.GetString321()] = StringTable.GetString322(),
        [StringTable.GetString323()] = StringTable.GetString324(), [StringTable.GetString325()] = StringTable.GetString324(),
        [StringTable.GetString326()] = StringTable.GetString327(),

        [StringTable.GetString328()] = StringTable.GetString329(),
        [StringTable.GetString330()] = StringTable.GetString331(),
        [StringTable.GetString332()] = StringTable.GetString333(),
        [StringTable.GetString334()] = StringTable.GetString335(),
        [StringTable.GetString336()] = StringTable.GetString337(),
        [StringTable.GetString338()] = StringTable.GetString339(),
        [StringTable.GetString340()] = StringTable.GetString341(),
        [StringTable.GetString342()] = StringTable.GetString343(),
        [StringTable.GetString106()] = StringTable.GetString107(),
    };
}
