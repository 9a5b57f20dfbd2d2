using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace App;

/// <summary>
/// Per-install record of Genesis's writes into Data/. Tracks original and current hashes
/// so Genesis can restore stock files and tell which files it still owns.
/// </summary>
sealed class ChangeTracker
{
    private static readonly JsonSerializerOptions StateJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    public sealed record Change(string Path, string Label, string OriginalSha256, string InstalledSha256,
        DateTime At);

    private string IgameRoot;
    private readonly string StateFolder;

    public ChangeTracker(string iGameRoot)
    {
        IgameRoot = iGameRoot;
        // State folder is keyed by the first 12 hex digits of a SHA-256 over the full, lower-cased
        // root without a trailing backslash, so "C:\Game\" and "c:\game" share one record.
        StateFolder = Path.Combine(AppPaths.DataFolder, ".genesis",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                Path.GetFullPath(IgameRoot).TrimEnd('\\').ToLowerInvariant())))[..12]);
    }

    private string StateFile => Path.Combine(StateFolder, "customization.json");
    public string GetBackupPath(string relativePath) => Path.Combine(StateFolder, ".disabled",
        relativePath.Replace('/', '\\'));
    private string AbsolutePath(string relativePath) => Path.Combine(IgameRoot,
        relativePath.Replace('/', '\\'));

    public List<Change> LoadChanges()
    {
        if (!File.Exists(StateFile)) return [];
        try
        {
            // A file holding JSON null yields an empty list rather than null.
            return JsonSerializer.Deserialize<List<Change>>(File.ReadAllText(StateFile), StateJsonOptions)
                ?? [];
        }
        catch (JsonException ex)
        {
            // Malformed state is raised as InvalidDataException so callers see one exception type
            // for a corrupt record.
            throw new InvalidDataException($"Genesis customization state is invalid: {StateFile}", ex);
        }
    }

    private void Save(List<Change> changes)
    {
        Directory.CreateDirectory(StateFolder);
        // Write-promote: the state is never left half-written - load can always parse it.
        File.WriteAllText(StateFile + ".tmp", JsonSerializer.Serialize(changes, StateJsonOptions));
        File.Move(StateFile + ".tmp", StateFile, overwrite: true);
    }

    /// <summary>Record the first time `path` is deployed: its stock content becomes the restore-point
    /// hash. Later re-installs overwrite the file but leave that record untouched.</summary>
    public void TrackFile(string relativePath)
    {
        var changes = LoadChanges();
        var existing = changes.FirstOrDefault(c => PathMatches(c.Path, relativePath));
        var installed = AbsolutePath(relativePath);
        var hash = CommandRunner.Sha256(installed);
        // A repeated installer run can find Genesis's previous output. Keep the restore point
        // when the file still matches either the installed or the original hash.
        if (existing != null && File.Exists(GetBackupPath(relativePath)) &&
            (hash == existing.InstalledSha256 || hash == existing.OriginalSha256)) return;

        var backup = GetBackupPath(relativePath);
        // A backup with no record means state and backups disagree; refusing here keeps an unknown
        // file from being taken as the stock copy.
        if (existing == null && File.Exists(backup))
            throw new InvalidDataException($"{relativePath}: customization backup already exists: {backup}");

        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        // Copying to a .tmp name and then moving means a crash never leaves a partial file under
        // the backup name.
        File.Copy(installed, backup + ".tmp", overwrite: true);
        File.Move(backup + ".tmp", backup, overwrite: true);
        // Any earlier record for the same path, in either separator or case, is replaced so each
        // file keeps one entry.
        changes.RemoveAll(c => PathMatches(c.Path, relativePath));
        // InstalledSha256 stays empty until MarkInstalled; UntrackIfUnchanged uses that emptiness
        // to tell an unfinished install.
        changes.Add(new(relativePath, "", hash, "", DateTime.Now));
        Save(changes);
    }

    public void MarkInstalled(string relativePath, string label)
    {
        var changes = LoadChanges();
        int index = changes.FindIndex(c => PathMatches(c.Path, relativePath));
        // Paths never passed to TrackFile are ignored, so no record exists without a backup step.
        if (index < 0) return;
        changes[index] = changes[index] with { Label = label, InstalledSha256 = CommandRunner.Sha256(AbsolutePath(relativePath)), At = DateTime.Now };
        Save(changes);
    }

    /// <summary>Forget a change that was tracked but never marked installed, as long as the file
    /// still holds its stock content.</summary>
    public void UntrackIfUnchanged(string relativePath)
    {
        var change = LoadChanges().FirstOrDefault(c => PathMatches(c.Path, relativePath));
        if (change == null || change.InstalledSha256.Length > 0) return;
        // A file that differs from stock, or cannot be read, keeps its record and backup.
        try { if (CommandRunner.Sha256(AbsolutePath(relativePath)) != change.OriginalSha256) return; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        Untrack(relativePath);
    }

    /// <summary>Forget a change and delete its backup, pruning backup folders left empty - but never
    /// the backup root itself.</summary>
    public void Untrack(string relativePath)
    {
        var changes = LoadChanges();
        changes.RemoveAll(c => PathMatches(c.Path, relativePath));
        // The record is saved before the backup is removed; a failed delete then leaves only an
        // orphan backup, not a record pointing at nothing.
        Save(changes);
        try
        {
            File.Delete(GetBackupPath(relativePath));
            string stateRoot = Path.Combine(StateFolder, ".disabled");
            // Walks upward from the backup's folder, deleting each empty one; the length check
            // stops before the .disabled root and anything above it.
            for (string? dir = Path.GetDirectoryName(GetBackupPath(relativePath));
                 dir != null && dir.Length > stateRoot.Length && !Directory.EnumerateFileSystemEntries(dir).Any();
                 dir = Path.GetDirectoryName(dir))
                Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* removing backups must not fail the revert */ }
    }

    public object[] GetStatuses() => LoadChanges().Select(c =>
    {
        string state;
        try
        {
            string current = CommandRunner.Sha256(AbsolutePath(c.Path));
            // Installed is checked first, so a file whose installed and original hashes agree
            // reports "Genesis".
            state = current == c.InstalledSha256 ? "Genesis" :
                current == c.OriginalSha256 ? "Stock" : "Modified";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            state = "Unavailable";
        }
        // Built as an anonymous object, so callers get these names only through serialization or
        // reflection.
        return (object)new { c.Path, c.Label, c.At, state, hasBackup = File.Exists(GetBackupPath(c.Path)) };
    }).ToArray();

    /// <summary>File-system paths are case-insensitive on Windows. Normalise separators rather than
    /// inventing a second identity for `Data/A/b.bnk` and `data/a/b.bnk`.</summary>
    private static bool PathMatches(string left, string right) =>
        string.Equals(left.Replace('\\', '/'), right.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
