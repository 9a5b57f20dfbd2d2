using System.Net;
using System.Security.Cryptography;
using System.Text;
using Forge.Engine;
using Forge.Engine.Cloud;

namespace ForgeEngine.Tests;

public class UiTests
{
    static readonly byte[] Index = "<html></html>"u8.ToArray(), Script = "run()"u8.ToArray();
    static readonly HashSet<string> Routes = ["game/list", "packs"];

    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// Defaults to index.html and js/app.js, each listed with its real hash and size.
    /// </summary>
    static string Set(long serial, string needs = "\"game/list\"", string minApp = "1.0", params (string Path, byte[] Data)[] files)
    {
        files = files.Length > 0 ? files : [("index.html", Index), ("js/app.js", Script)];
        var list = string.Join(",", files.Select(f => $$"""{"path":"{{f.Path}}","sha256":"{{Sha(f.Data)}}","size":{{f.Data.Length}}}"""));
        return $$"""{"version":1,"serial":{{serial}},"minApp":"{{minApp}}","needs":[{{needs}}],"files":[{{list}}]}""";
    }

    static UiSet? Parse(string json) => UiSet.Parse(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void A_set_needs_an_index_page_and_safe_distinct_files()
    {
        var set = Parse(Set(3))!;
        Assert.Equal((3L, "1.0", 2), (set.Serial, set.MinApp, set.Files.Count));
        // Refused: no index page, a path leaving its folder, names differing only by case, a
        // malformed route, a non-version minApp, serial 0, and upper-case hex.
        Assert.Null(Parse(Set(3, files: ("js/app.js", Script))));
        Assert.Null(Parse(Set(3, files: [("index.html", Index), ("../app.js", Script)])));
        Assert.Null(Parse(Set(3, files: [("index.html", Index), ("A.js", Script), ("a.js", Script)])));
        Assert.Null(Parse(Set(3, needs: "\"Game List\"")));
        Assert.Null(Parse(Set(3, minApp: "soon")));
        Assert.Null(Parse(Set(0)));
        Assert.Null(Parse(Set(3).Replace(Sha(Index), Sha(Index).ToUpperInvariant())));
    }

    [Fact]
    public void Opening_needs_the_key_the_app_version_and_served_routes()
    {
        var signer = new Signer();
        var sets = new UiSets(Make.Temp(), signer.Public, new Version(1, 2), Routes);
        // UI sets use the "LORS" frame. The pack frame "MIOI" is refused.
        Assert.NotNull(sets.Open(signer.Sign(Set(3), "LORS")));
        // Without a public key nothing opens.
        Assert.Null(new UiSets(Make.Temp(), null, new Version(1, 2), Routes).Open(signer.Sign(Set(3), "LORS")));
        Assert.Null(sets.Open(new Signer().Sign(Set(3), "LORS")));
        Assert.Null(sets.Open(signer.Sign(Set(3), "MIOI")));
        // minApp 1.3 is above the app's 1.2.
        Assert.Null(sets.Open(signer.Sign(Set(3, minApp: "1.3"), "LORS")));
        // Every needed route must be one the app serves.
        Assert.Null(sets.Open(signer.Sign(Set(3, needs: "\"game/list\",\"new/route\""), "LORS")));
    }

    [Fact]
    public async Task Fetch_lays_a_newer_set_and_pick_takes_it_only_in_its_own_folder()
    {
        var signer = new Signer();
        var root = Make.Temp();
        var bundled = Make.Temp();
        File.WriteAllBytes(Path.Combine(bundled, "index.html"), Index);
        // Sets live in folders named by serial.
        var stale = Directory.CreateDirectory(Path.Combine(root, "2")).FullName;
        var inUse = Directory.CreateDirectory(Path.Combine(root, "3")).FullName;
        var index = signer.Sign(Set(5), "LORS");
        var server = new Handler(r => r.RequestUri!.AbsolutePath switch
        {
            "/releases/ui.bin" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(index) },
            var p when p == "/releases/ui-" + Sha(Script) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Script) },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var sets = new UiSets(root, signer.Public, new Version(1, 2), Routes);

        // Serial 5 is already current, so there is nothing to fetch.
        Assert.False(await sets.FetchAsync(new HttpClient(server), "http://127.0.0.1:9/", bundled, 5, null));
        // Fetching 5 removes the stale folder 2 but keeps 3, which is in use.
        Assert.True(await sets.FetchAsync(new HttpClient(server), "http://127.0.0.1:9/", bundled, 4, inUse));
        Assert.Equal(Script, File.ReadAllBytes(Path.Combine(root, "5", "js", "app.js")));
        // The index page came from the bundled folder, so it was not asked for.
        Assert.DoesNotContain(server.Asked, a => a.Request.RequestUri!.AbsolutePath.EndsWith(Sha(Index)));
        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(inUse));
        Assert.False(await sets.FetchAsync(new HttpClient(server), "http://127.0.0.1:9/", bundled, 4, inUse));

        Assert.Equal(Path.Combine(root, "5"), sets.Pick(bundled, 4)!.Value.Dir);
        // Without the bundled folder the set lacks its index page.
        Assert.Null(sets.Pick(null, 4));
        // Nothing newer than 5 exists.
        Assert.Null(sets.Pick(bundled, 5));
        // A good index copied under another serial's folder is not taken.
        Directory.CreateDirectory(Path.Combine(root, "6"));
        File.Copy(Path.Combine(root, "5", "ui.bin"), Path.Combine(root, "6", "ui.bin"));
        Assert.Equal(Path.Combine(root, "5"), sets.Pick(bundled, 4)!.Value.Dir);
        File.WriteAllBytes(Path.Combine(root, "5", "js", "app.js"), "changed"u8.ToArray());
        // A file whose content no longer matches its hash makes the set unusable.
        Assert.Null(sets.Pick(bundled, 4));
    }
}

public class StoreTests
{
    [Fact]
    public void A_stamped_file_may_be_written_until_it_changes()
    {
        var file = Path.Combine(Make.Temp(), "a.json");
        var stamps = new StoreStamps();
        Assert.True(stamps.MayWrite(file));
        File.WriteAllText(file, "one");
        stamps.Saw(file);
        Assert.True(stamps.MayWrite(file));
        File.WriteAllText(file, "three");
        // The file changed after Saw, so writing is refused until Forget.
        Assert.False(stamps.MayWrite(file));
        stamps.Forget(file);
        Assert.True(stamps.MayWrite(file));
    }

    [Fact]
    public void The_store_lock_is_held_by_one_owner_at_a_time()
    {
        var root = Make.Temp();
        // A mutex belongs to the thread that takes it, so the second owner must be another thread.
        // It releases the mutex before exiting so it is not left abandoned.
        static Mutex? Elsewhere(string root)
        {
            Mutex? got = null;
            var t = new Thread(() => { got = StoreLock.Take(root, TimeSpan.Zero); got?.ReleaseMutex(); });
            t.Start();
            t.Join();
            return got;
        }
        using (var held = StoreLock.Take(root, TimeSpan.Zero))
        {
            Assert.NotNull(held);
            // A trailing separator still names the same lock.
            Assert.Null(Elsewhere(root + Path.DirectorySeparatorChar));
            // Only the owning thread may release, so this happens before dispose.
            held!.ReleaseMutex();
        }
        using var free = Elsewhere(root);
        Assert.NotNull(free);
    }
}
