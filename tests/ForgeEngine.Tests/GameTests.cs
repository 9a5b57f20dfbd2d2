using System.Text;
using Forge.Engine.Crypto;
using Forge.Engine.Game;
using Forge.Engine.Rpf;

namespace ForgeEngine.Tests;

/// One class, so the tests that set <see cref="GameFiles.KeepFolder"/> never run beside another.
public class GameTests
{
    static readonly GameKeys Keys = Make.Keys();

    /// <summary>
    /// GTA5.exe and update/update.rpf make a legacy copy, and gta5_enhanced.exe marks an enhanced
    /// one. Rewriting GTA5.exe later counts as another game version.
    /// </summary>
    static string Game(string folder, bool enhanced = false)
    {
        Directory.CreateDirectory(Path.Combine(folder, "update"));
        File.WriteAllBytes(Path.Combine(folder, "GTA5.exe"), Make.Bytes(300));
        File.WriteAllBytes(Path.Combine(folder, "update", "update.rpf"), Make.Bytes(100));
        if (enhanced) File.WriteAllBytes(Path.Combine(folder, "gta5_enhanced.exe"), []);
        return folder;
    }

    [Fact]
    public void Finds_the_legacy_and_enhanced_copies_legacy_first()
    {
        var root = Make.Temp();
        var legacy = Game(Path.Combine(root, "Games", "Rockstar", "GTAV"));
        var enhanced = Game(Path.Combine(root, "GTAV Enhanced"), enhanced: true);
        // A copy under a Temp folder is never listed.
        Game(Path.Combine(root, "Temp", "GTAV"));
        Assert.True(GameInstall.IsLegacy(legacy));
        Assert.False(GameInstall.IsLegacy(enhanced));
        Assert.True(GameInstall.IsEnhanced(enhanced));
        Assert.False(GameInstall.IsLegacy(root));

        // Legacy copies come before enhanced ones, each flagged by whether it is legacy.
        Assert.Equal([new GameCandidate(legacy, true), new GameCandidate(enhanced, false)], GameInstall.SearchDrives([root]));
        // Depth 2 reaches "GTAV Enhanced", one level below the root, but not Games/Rockstar/GTAV,
        // three levels below.
        Assert.Equal([new GameCandidate(enhanced, false)], GameInstall.SearchDrives([root], depth: 2));
        // A game folder reached twice is still not walked, so a copy inside it stays unlisted.
        Game(Path.Combine(legacy, "backup", "copy"));
        // The same root given twice yields one candidate.
        Assert.Equal([new GameCandidate(legacy, true)], GameInstall.SearchDrives([legacy, legacy]));
    }

    [Fact]
    public void Reads_where_the_launchers_recorded_the_game()
    {
        // The key is matched in any case, the empty IVPath line is passed over, and spaces and the
        // trailing backslash are trimmed.
        Assert.Equal(@"D:\Games\GTAV", GameInstall.IvPathOf("[Game]\r\nIVPath=\r\nivpath= D:\\Games\\GTAV\\ \r\n"));
        Assert.Null(GameInstall.IvPathOf("[Game]\nSavedBuildNumber=1\n"));
        // Every "path" value is returned in file order, with its doubled backslashes read as one.
        Assert.Equal([@"C:\Steam", @"D:\SteamLibrary"],
            GameInstall.SteamLibraries("\"libraryfolders\"\n{\n \"0\" { \"path\"\t\t\"C:\\\\Steam\" }\n \"1\" { \"path\" \"D:\\\\SteamLibrary\" }\n}"));
        // Only the entry with this DisplayName is taken, and its trailing backslash is dropped.
        Assert.Equal(@"E:\Epic\GTAV", GameInstall.EpicLocationOf("""{"DisplayName":"Grand Theft Auto V","InstallLocation":"E:\\Epic\\GTAV\\"}"""));
        Assert.Null(GameInstall.EpicLocationOf("""{"DisplayName":"Another Game","InstallLocation":"E:\\Epic\\Other"}"""));
        Assert.Null(GameInstall.EpicLocationOf("""{"DisplayName":"Grand Theft Auto V"}"""));
        // Bad JSON and a location that is not a string give null instead of throwing.
        Assert.Null(GameInstall.EpicLocationOf("not json"));
        Assert.Null(GameInstall.EpicLocationOf("""{"DisplayName":"Grand Theft Auto V","InstallLocation":5}"""));
    }

    [Fact]
    public void Reads_through_folders_archives_and_nested_archives()
    {
        var game = Game(Make.Temp());
        File.WriteAllText(Path.Combine(game, "readme.txt"), "hello");
        var inner = Make.Rpf("inner.rpf", RpfEncryption.None, Keys, new F("deep/b.txt", "bee"u8.ToArray()));
        var outer = Make.Rpf("x64a.rpf", RpfEncryption.Aes, Keys, new F("data/a.txt", "ay"u8.ToArray()), new F("data/inner.rpf", inner),
            new F("data/z/c.txt", "sea"u8.ToArray()));
        File.WriteAllBytes(Path.Combine(game, "x64a.rpf"), outer);

        using var files = new GameFiles(game, Keys);
        Assert.Equal("hello"u8.ToArray(), files.Read("readme.txt"));
        // The case of the archive name and the kind of separator do not matter.
        Assert.Equal("ay"u8.ToArray(), files.Read("X64A.rpf\\data\\a.txt"));
        Assert.Equal("bee"u8.ToArray(), files.Read("x64a.rpf/data/inner.rpf/deep/b.txt"));
        // Reading an archive itself gives its bytes as stored, still encrypted.
        Assert.Equal(outer, files.Read("x64a.rpf"));

        Assert.Equal(new GameListing("update", true, false, 0), files.List("")[0]);
        Assert.Contains(new GameListing("x64a.rpf", false, true, outer.Length), files.List(""));
        // Folders are listed before files.
        Assert.Equal(["z", "a.txt", "inner.rpf"], files.List("x64a.rpf/data").Select(l => l.Name));
        Assert.Equal([new GameListing("b.txt", false, false, 3)], files.List("x64a.rpf/data/inner.rpf/deep"));

        // Paths that leave the game folder, whether relative or rooted, are refused rather than
        // not found.
        Assert.Throws<ArgumentException>(() => files.Read("../outside.txt"));
        Assert.Throws<ArgumentException>(() => files.Read("c:/windows/win.ini"));
        // A path that goes on below a plain file is not found.
        Assert.Throws<FileNotFoundException>(() => files.Read("readme.txt/more"));
        Assert.Throws<FileNotFoundException>(() => files.Read("x64a.rpf/data/none.txt"));
    }

    [Fact]
    public void Keeps_the_original_update_and_reads_it_only_for_the_same_game_version()
    {
        var game = Game(Make.Temp());
        var update = Path.Combine(game, "update", "update.rpf");
        var keep = Path.Combine(Make.Temp(), "keep");
        GameFiles.KeepFolder = keep;
        try
        {
            GameFiles.KeepOriginal(game);
            Assert.Equal(Make.Bytes(100), File.ReadAllBytes(Path.Combine(keep, "update.rpf")));
            File.WriteAllBytes(update, Make.Bytes(200, 9));
            // While the game version matches, the kept copy is read instead of the changed update.
            Assert.Equal(Path.Combine(keep, "update.rpf"), GameFiles.Untouched(update));
            // A kept copy is never replaced by a changed file.
            GameFiles.KeepOriginal(game);
            Assert.Equal(Make.Bytes(100), File.ReadAllBytes(Path.Combine(keep, "update.rpf")));

            // Another game version: the kept copy is not read, and a backup of the same size is.
            File.WriteAllBytes(Path.Combine(game, "GTA5.exe"), Make.Bytes(301));
            Assert.Equal(update, GameFiles.Untouched(update));
            var backup = Path.Combine(game, "update", "update_backup.rpf");
            File.WriteAllBytes(backup, Make.Bytes(200, 10));
            Assert.Equal(backup, GameFiles.Untouched(update));
            // A file with neither a kept copy nor a backup is returned as it is.
            Assert.Equal(Path.Combine(game, "x.rpf"), GameFiles.Untouched(Path.Combine(game, "x.rpf")));

            // A backup of another size means the update may be changed already: nothing is kept.
            Directory.Delete(keep, true);
            File.WriteAllBytes(backup, Make.Bytes(50));
            GameFiles.KeepOriginal(game);
            Assert.False(File.Exists(Path.Combine(keep, "update.rpf")));
        }
        finally { GameFiles.KeepFolder = null; }
    }

    [Fact]
    public void Indexes_by_the_order_the_game_loads_archives_in()
    {
        var game = Game(Make.Temp());
        // Each entry is 10 + seed bytes, so a size in the expected list tells which file won: 16
        // is seed 6 from models.rpf.
        byte[] Ytd(int seed) => Make.Bytes(10 + seed, seed);
        File.WriteAllBytes(Path.Combine(game, "x64a.rpf"), Make.Rpf("x64a.rpf", RpfEncryption.None, Keys,
            new F("a.ytd", Ytd(1)), new F("c.ytd", Ytd(2)), new F("c.txt", Ytd(3))));
        var update = Path.Combine(game, "update", "update.rpf");
        File.WriteAllBytes(update, Make.Rpf("update.rpf", RpfEncryption.None, Keys,
            new F("a.ytd", Ytd(4)), new F("dlc_patch/mpx/b.ytd", Ytd(5))));
        Directory.CreateDirectory(Path.Combine(game, "dlcpacks", "mpx"));
        File.WriteAllBytes(Path.Combine(game, "dlcpacks", "mpx", "dlc.rpf"), Make.Rpf("dlc.rpf", RpfEncryption.None, Keys,
            new F("setup2.xml", Encoding.UTF8.GetBytes("<SSetupData><order value=\"5\"/></SSetupData>")),
            new F("x64/models.rpf", Make.Rpf("models.rpf", RpfEncryption.None, Keys, new F("b.ytd", Ytd(6))))));
        Directory.CreateDirectory(Path.Combine(game, "mods"));
        File.WriteAllBytes(Path.Combine(game, "mods", "x64a.rpf"), Make.Rpf("x64a.rpf", RpfEncryption.None, Keys, new F("a.ytd", Ytd(7))));
        // An NG copy whose name the hash cannot take is skipped like any unreadable archive.
        File.WriteAllBytes(Path.Combine(game, "update", "update - \u30b3\u30d4\u30fc.rpf"),
            Make.Rpf("update.rpf", RpfEncryption.Ng, Keys, new F("a.ytd", Ytd(8))));

        var all = GameIndex.Build(game, Keys, new HashSet<string> { "ytd" });
        // Neither the mods copy of x64a.rpf (size 17) nor the NG copy (size 18) is indexed, and
        // c.txt is left out because only "ytd" was asked for.
        Assert.Equal(
            ["dlcpacks/mpx/dlc.rpf/x64/models.rpf/b.ytd 16 12", "update/update.rpf/a.ytd 14 1", "update/update.rpf/dlc_patch/mpx/b.ytd 15 13",
             "x64a.rpf/a.ytd 11 0", "x64a.rpf/c.ytd 12 0"],
            all.Select(e => $"{e.Path} {e.Size} {e.Priority}").Order(StringComparer.Ordinal));
        var active = GameIndex.Active(all);
        // The update's a.ytd has priority 1 and the base one has 0, so the higher priority is the
        // active one.
        Assert.Equal("update/update.rpf/a.ytd", active["a.ytd"].Path);
        // The update's dlc_patch copy (priority 13) wins over the pack's own b.ytd (priority 12).
        Assert.Equal("update/update.rpf/dlc_patch/mpx/b.ytd", active["b.ytd"].Path);

        var stamp = GameIndex.Stamp(game);
        File.WriteAllBytes(update, Make.Bytes(1000));
        // Rewriting update.rpf at another size changes the stamp.
        Assert.NotEqual(stamp, GameIndex.Stamp(game));
    }
}
