using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace App;

/// Where the licence key lives, locked to this user on this machine. Not a secret from anyone with the account.
static class LicenseKeyStore
{
    static readonly byte[] Entropy = "Mio Forge licence key"u8.ToArray();
    static string FilePath => Path.Combine(AppPaths.DataFolder, Strings.StringTable.GetString79());
    /// The saved key, null when there is none. File locked or protection broken reads as none.
    public static string? Load()
    {
        // The entropy must match the one used by Save, or Unprotect fails and the key reads as
        // none.
        try { return File.Exists(FilePath) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }
    /// Saves the key, or forgets it on an empty one. Unchanged skips the write so the folder does not churn.
    public static void Save(string key)
    {
        key = key.Trim();
        // A blank or whitespace-only key deletes the saved file instead of storing an empty key.
        if (key.Length == 0) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
        // If Load fails, it returns null, so a key that cannot be read is written again.
        if (Load() == key) return;
        Directory.CreateDirectory(AppPaths.DataFolder);
        // The key goes to a side file first and is then moved over the old one, so a failed write
        // leaves the previous key in place.
        File.WriteAllBytes(FilePath + Strings.StringTable.GetString57(), ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser));
        File.Move(FilePath + Strings.StringTable.GetString57(), FilePath, true);
    }
}
