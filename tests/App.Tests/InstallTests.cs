using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace App.Tests;

/// <summary>
/// These tests cover ChangeTracker's records, its stock backups and the state it reports for each
/// tracked file.
/// </summary>
public class InstallTests
{
    // The tracker's paths use backslashes, so the files sit directly in the game folder.
    static readonly string Game = Setup.Folder();
    static string At(string name) => Path.Combine(Game, name);
    static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Statuses are read through dynamic, so a renamed Path or state member fails only at run time.
    /// </summary>
    static string State(ChangeTracker t, string path) =>
        t.GetStatuses().Select(s => (dynamic)s).Single(s => s.Path == path).state;

    [Fact]
    public void Tracks_an_install_and_tells_each_state()
    {
        var t = new ChangeTracker(Game);
        File.WriteAllText(At("a.bnk"), "stock");
        // The first track copies the stock file as the backup.
        t.TrackFile("a.bnk");
        File.WriteAllText(At("a.bnk"), "ours");
        t.MarkInstalled("a.bnk", "pack");
        // Installing again finds our own file and keeps the stock copy as the restore point.
        t.TrackFile("a.bnk");
        // Marking a path that was never tracked adds no record, which Single below relies on.
        t.MarkInstalled("never-tracked.bnk", "pack");

        var change = Assert.Single(t.LoadChanges());
        Assert.Equal(("a.bnk", "pack", Sha("stock"), Sha("ours")), (change.Path, change.Label, change.OriginalSha256, change.InstalledSha256));
        Assert.Equal("stock", File.ReadAllText(t.GetBackupPath("a.bnk")));
        // State is the current file compared with the recorded hashes: installed, stock, anything
        // else, or missing.
        Assert.Equal("Genesis", State(t, "a.bnk"));
        File.WriteAllText(At("a.bnk"), "stock");
        Assert.Equal("Stock", State(t, "a.bnk"));
        File.WriteAllText(At("a.bnk"), "someone else's");
        Assert.Equal("Modified", State(t, "a.bnk"));
        File.Delete(At("a.bnk"));
        Assert.Equal("Unavailable", State(t, "a.bnk"));

        // Untracking drops both the record and its backup.
        t.Untrack("a.bnk");
        Assert.Empty(t.LoadChanges());
        Assert.False(File.Exists(t.GetBackupPath("a.bnk")));
    }

    [Fact]
    public void Forgets_only_an_unfinished_install_of_a_stock_file()
    {
        var t = new ChangeTracker(Game);
        File.WriteAllText(At("b.bnk"), "stock");
        t.TrackFile("b.bnk");
        File.WriteAllText(At("b.bnk"), "half written");
        // A file that differs from stock is kept. Once it matches stock again, it is forgotten
        // along with its backup.
        t.UntrackIfUnchanged("b.bnk");
        Assert.Contains(t.LoadChanges(), c => c.Path == "b.bnk");
        File.WriteAllText(At("b.bnk"), "stock");
        t.UntrackIfUnchanged("b.bnk");
        Assert.DoesNotContain(t.LoadChanges(), c => c.Path == "b.bnk");
        Assert.False(File.Exists(t.GetBackupPath("b.bnk")));

        File.WriteAllText(At("c.bnk"), "stock");
        t.TrackFile("c.bnk");
        t.MarkInstalled("c.bnk", "pack");
        // After MarkInstalled, the record stays even though the file still matches stock.
        t.UntrackIfUnchanged("c.bnk");
        Assert.Contains(t.LoadChanges(), c => c.Path == "c.bnk");
    }

    [Fact]
    public void A_record_that_disagrees_with_its_backups_is_refused()
    {
        var game = Setup.Folder();
        File.WriteAllText(Path.Combine(game, "d.bnk"), "stock");
        var t = new ChangeTracker(game);
        var backup = t.GetBackupPath("d.bnk");
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        File.WriteAllText(backup, "unknown");
        // A backup on disk with no record behind it is refused, not overwritten.
        Assert.Throws<InvalidDataException>(() => t.TrackFile("d.bnk"));

        // The record file sits two folders above a backup. Malformed JSON in it throws rather than
        // reading as empty.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(backup))!, "customization.json"), "{not json");
        Assert.Throws<InvalidDataException>(() => t.LoadChanges());
    }

    [Fact]
    public void The_elevated_job_refuses_a_file_changed_after_it_was_hashed()
    {
        var folder = Setup.Folder();
        var job = Path.Combine(folder, "job.json");
        File.WriteAllText(job, """{"gameFolder":"game","copies":[]}""");
        // The job is run with a hash that does not match its file. That gives exit code 1 and a
        // result beside the job with nothing written.
        Assert.Equal(1, CommandRunner.Run(job, Sha("another job")));

        var result = JsonSerializer.Deserialize<CommandRunner.Result>(
            File.ReadAllText(Path.ChangeExtension(job, Strings.StringTable.GetString62())), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.False(result.Ok);
        Assert.Contains("hash", result.Error);
        Assert.Empty(result.Written);
    }
}
