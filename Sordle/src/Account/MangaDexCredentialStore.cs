namespace Sordle.Account;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Persists the signed-in MangaDex account (personal API client + username) so the user survives restarts without logging in every launch,
/// as an entropy-protected blob in the user's profile. Protection is scoped to the current Windows user because the stored refresh token
/// never leaves the machine; on a machine without the scope data (new install, different user) the blob simply fails to decrypt and the
/// account is forgotten, leaving the sidebar signed out.
/// </summary>
#pragma warning disable CA1822
public sealed class MangaDexCredentialStore
{
    /// <summary>Constant entropy mixed into DPAPI so a leaked blob on its own is not trivially decryptable; Per-user protection is the real barrier.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Sordle.MangaDex.account.v1");

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Sordle",
        "account.bin");

    /// <summary>Loads the stored account, or null when there is none, when the file is unreadable, or when it otherwise fails to decrypt; A bad blob is removed rather than retried.</summary>
    public StoredAccount? Load()
    {
        // No file means never signed in or signed out, so there is nothing to clean up.
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            // Unprotect only succeeds for the same Windows user that saved the blob and with the
            // identical entropy bytes; changing the entropy string orphans every existing file.
            var json = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            // A file that decrypts to JSON "null" also yields null here, without deleting the
            // file.
            return JsonSerializer.Deserialize<StoredAccount>(json);
        }
        catch
        {
            // Corrupt file, or a profile/Windows-user mismatch the scope cannot bridge: forget it instead of failing every launch.
            TryDelete();
            return null;
        }
    }

    /// <summary>Stores the account atomically and protected to the current Windows user; Overwrites any previously stored account.</summary>
    public void Save(StoredAccount account)
    {
        var blob = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(account),
            Entropy,
            DataProtectionScope.CurrentUser);

        // The Sordle folder under roaming AppData may not exist on first sign-in; creating an
        // existing directory is harmless.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        // Writing to a sibling temp file and then moving it over the target means a crash
        // mid-write leaves the previous account intact rather than a truncated blob.
        File.WriteAllBytes(temp, blob);
        // The move replaces an existing account file; without overwrite it would throw on every
        // save after the first.
        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>Removes the stored account (sign-out); A missing file is not an error.</summary>
    public void Clear() => TryDelete();

    /// <summary>Deletes the stored blob if present, swallowing I/O errors since forgetting the account must never be the thing that fails.</summary>
    private void TryDelete()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch
        {
            // Best effort: stale blob is undecryptable noise, not a correctness issue.
        }
    }
}
#pragma warning restore CA1822
