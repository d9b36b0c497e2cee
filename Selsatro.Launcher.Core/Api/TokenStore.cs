/*
 * Keeps the sign-in refresh token on disk between runs, encrypted with Windows DPAPI for the
 * current user plus a fixed entropy value, so only the same account can read it back. Save writes,
 * Load reads and decrypts, and Clear deletes the single file at AppPaths.Session, and none of them
 * throws for file-access or decryption errors.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selsatro.Launcher.Api;

/// <summary>
/// The refresh token, sealed with the user's Windows credentials — so the
/// session survives a restart without the account signing in again.
/// DPAPI ties it to this machine and this account; a different user on the
/// same PC can't open it, and neither can someone copying the file over.
/// </summary>
public static class TokenStore {
    /// <summary>
    /// Protect and Unprotect must both be given these same bytes. If they change, every saved
    /// session fails to decrypt, and Load then treats it as unreadable and deletes it.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalraZo.Launcher.Session.v1");

    public static void Save(string refreshToken) {
        try {
            // The folder is created first because WriteAllBytes won't create missing directories.
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllBytes(AppPaths.Session,
                               ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), Entropy,
                                                     DataProtectionScope.CurrentUser));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) {
            // Not saving is an inconvenience, not a failure — they'll sign in again.
            Log.Warn("session not saved", e);
        }
    }

    public static string? Load() {
        try {
            if (!File.Exists(AppPaths.Session)) {
                return null;
            }
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.Session), Entropy,
                                                                   DataProtectionScope.CurrentUser));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) {
            // Written by another machine or account — useless and unreadable
            // here. Drop it rather than trying on every start.
            Log.Warn("session unreadable", e);
            // Clear swallows its own file errors, so this path still returns null.
            Clear();
            return null;
        }
    }

    public static void Clear() {
        try {
            if (File.Exists(AppPaths.Session)) {
                File.Delete(AppPaths.Session);
            }
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // Signing out should never blow up over this.
        }
    }
}
