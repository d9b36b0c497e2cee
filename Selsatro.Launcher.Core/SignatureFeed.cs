/*
 * Keeps the anti-cheat name list and its signature on disk and refreshes them from the server.
 * SignatureStore reads the pair from the signatures folder and verifies it again with
 * UpdateCheck.Verify on every Load or SavedVersion call, so nothing held in memory can skip the
 * check. SignatureFeedService downloads both files and runs the same Check. It hands the exact
 * downloaded bytes and signature text to Save only when the list's version is higher than the
 * saved one.
 */
using System.Text;
using Selsatro.AntiCheat.Layer2;
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>
/// The dated signature file as it stays on disk: the inner json plus the
/// signature over it, verified before use (nothing of the
/// signatures arrives unsigned).
/// </summary>
public static class SignatureStore
{
    public const string FileName = "signatures.json";
    public const string SignatureName = "signatures.sig";

    public static string Folder => Path.Combine(AppPaths.Root, "signatures");

    /// <summary>
    /// The saved names with their version, only after the signature
    /// checks out; null when there is nothing saved or it isn't valid —
    /// callers keep running without the layer.
    /// </summary>
    public static IReadOnlyList<CheatSignature>? Load(string publicKeyPem, string? folder = null) =>
        Open(folder, publicKeyPem)?.Signatures;

    /// <summary>Version of the saved list, 0 when there is none or it isn't valid.</summary>
    public static int SavedVersion(string publicKeyPem, string? folder = null) =>
        Open(folder, publicKeyPem)?.Version ?? 0;

    private static (int Version, IReadOnlyList<CheatSignature> Signatures)? Open(
        string? folder, string pem)
    {
        try
        {
            var dir = folder ?? Folder;
            var json = Path.Combine(dir, FileName);
            var sig = Path.Combine(dir, SignatureName);
            // Both files must exist; a list without its signature is treated as nothing saved.
            if (!File.Exists(json) || !File.Exists(sig)) return null;
            return Check(File.ReadAllBytes(json), File.ReadAllText(sig), pem);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures count as nothing saved rather than as an error, matching the
            // missing-file case.
            return null;
        }
    }

    /// <summary>Signature-checked parse of a downloaded file; null when the signature is wrong.</summary>
    public static (int Version, IReadOnlyList<CheatSignature> Signatures)? Check(
        byte[] json, string signatureBase64, string publicKeyPem)
    {
        if (!UpdateCheck.Verify(json, signatureBase64, publicKeyPem)) return null;

        // Parsing happens only once the bytes verified; the tuple returned is whatever
        // SignatureFeed.Parse returns.
        return SignatureFeed.Parse(json);
    }

    internal static void Save(byte[] json, string signature, string? folder = null)
    {
        var dir = folder ?? Folder;
        Directory.CreateDirectory(dir);
        // Each file is written to a .tmp name and moved over the old one, so a reader never opens
        // a half-written file. The pair is still replaced one file at a time, and between the two
        // moves the new json sits beside the old signature.
        File.WriteAllBytes(Path.Combine(dir, FileName + ".tmp"), json);
        File.Move(Path.Combine(dir, FileName + ".tmp"), Path.Combine(dir, FileName), true);
        File.WriteAllText(Path.Combine(dir, SignatureName + ".tmp"), signature);
        File.Move(Path.Combine(dir, SignatureName + ".tmp"), Path.Combine(dir, SignatureName), true);
    }
}

/// <summary>
/// Cheat names reach the running launcher without a reinstall.
/// Until one is downloaded the layer keeps what it had; a file that
/// fails the signature check is dropped on the floor and the saved one
/// stays.
/// </summary>
public sealed class SignatureFeedService
{
    /// <summary>Re-check for a new list this often while running.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(6);

    private readonly ApiClient _api;
    private readonly string _publicKeyPem;
    private readonly string _channel;
    private readonly string? _folder;

    public SignatureFeedService(ApiClient api, string publicKeyPem, string channel = "stable",
        string? folder = null)
    {
        _api = api;
        _publicKeyPem = publicKeyPem;
        _channel = channel;
        _folder = folder;
    }

    /// <summary>
    /// Fetches both files, verifies, and saves only a list that is newer
    /// than what is already there and signed. False on a network failure or
    /// a bad signature — the old list stays.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        var json = await _api.GetBytesAsync($"/launcher/{_channel}/signatures.json", ct);
        var sig = await _api.GetBytesAsync($"/launcher/{_channel}/signatures.sig", ct);
        if (json == null || sig == null) return false;

        // The same decoded text is both verified and saved, so a later Load checks exactly what
        // was checked here.
        var signature = Encoding.ASCII.GetString(sig);
        var parsed = SignatureStore.Check(json, signature, _publicKeyPem);
        if (parsed == null)
        {
            Log.Warn("signature list refused (signature or content)");
            return false;
        }
        // SavedVersion is 0 when nothing valid is saved, so the first list with version 1 or more
        // is kept. With 12 saved, a download of 12 returns false and a download of 13 is written.
        if (parsed.Value.Version <= SignatureStore.SavedVersion(_publicKeyPem, _folder)) return false;

        try { SignatureStore.Save(json, signature, _folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("signature list not saved", ex);
            return false;
        }
        Log.Info($"signature list {parsed.Value.Version}: {parsed.Value.Signatures.Count} names");
        return true;
    }
}
