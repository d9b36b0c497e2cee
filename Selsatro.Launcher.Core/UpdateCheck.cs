/*
 * Decides whether bytes from the update server can be trusted, and whether a file on disk is the
 * one they describe. Verify checks an ECDSA P-256 signature over raw bytes. Open calls Verify
 * first and only then parses the JSON manifest and vets every entry, so unsigned bytes never reach
 * the deserializer. SafePath is used before a manifest path becomes a disk path. Matches is used
 * after a file is written, and compares the exact length and then the SHA-256 hex.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Selsatro.Launcher;

/// <summary>
/// What a launcher build is allowed to take from the server.
/// Two pure rules plus one signature check; the network and the disk
/// are the service's business, so the tests never need either.
/// </summary>
public static class UpdateCheck
{
    // ---- keys ---------------------------------------------------------

    /// <summary>
    /// The hex fingerprint of a key: SHA-256 over its DER
    /// SubjectPublicKeyInfo; null when the text isn't a key.
    /// </summary>
    public static string? KeyId(string publicKeyPem)
    {
        try
        {
            // The PEM is turned into a key and exported again, so the same key written with
            // different line wrapping or spacing gives the same 64-character lowercase id.
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return Convert
                .ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            return null;
        }
    }

    // ---- signature ----------------------------------------------------

    /// <summary>
    /// True when <paramref name="signatureBase64"/> is a valid ECDSA-P256 /
    /// SHA-256 signature of the manifest bytes under the embedded key.
    /// False on any mismatch, a foreign key or a malformed signature —
    /// callers refuse the data, they never try to repair it.
    /// </summary>
    public static bool Verify(byte[] manifest, string signatureBase64, string publicKeyPem)
    {
        byte[] signature;
        // Trim lets a signature file with a trailing newline still decode.
        try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }

        using var key = ECDsa.Create();
        try { key.ImportFromPem(publicKeyPem); }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            return false;
        }

        // A key that imports but isn't 256 bits, such as P-384, is refused before any
        // verification.
        if (key.KeySize != 256) return false;
        try { return key.VerifyData(manifest, signature, HashAlgorithmName.SHA256); }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// The manifest, parsed, behind the signature check — or null for ANY
    /// failure: bad signature, bad JSON, a version that isn't one, a file
    /// path that isn't safe, or a size/hash that can't be a file. This is
    /// the single gate: nothing downstream sees a manifest it wasn't
    /// signed to be.
    /// </summary>
    public static UpdateManifest? Open(byte[] manifest, string signatureBase64, string publicKeyPem)
    {
        if (!Verify(manifest, signatureBase64, publicKeyPem)) return null;

        UpdateManifest? m;
        // Parsing happens only after the signature passed, and it uses the API client's shared
        // serializer options.
        try { m = JsonSerializer.Deserialize<UpdateManifest>(manifest, Api.ApiClient.Json); }
        catch (JsonException) { return null; }

        if (m == null || AppVersion.Parse(m.Version) == null || m.Files is not
            { Count: > 0 })
        {
            return null;
        }
        // Each entry needs a path that SafePath accepts, a positive size and a 64-character hex
        // hash in either case, which is SHA-256 written as hex; one bad entry rejects the whole
        // manifest.
        if (!m.Files.All(f => SafePath(f.Path) && f.Size > 0 &&
                              f.Sha256 is { Length: 64 } && f.Sha256.All(Uri.IsHexDigit)))
        {
            return null;
        }
        return m;
    }

    // ---- path and content ---------------------------------------------

    /// <summary>
    /// A manifest path the launcher will turn into a file under its own
    /// updates folder: relative, plain segments, nothing that escapes the
    /// folder (".." included). The signature already vouches for honest
    /// data; this is the second wall.
    /// </summary>
    public static bool SafePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 200) return false;
        if (Path.IsPathRooted(path)) return false;
        // Both separators are split on, so every segment must be non-empty, not a dot segment and
        // free of invalid file-name characters: "bin/app.dll" passes, while "bin//app.dll" and
        // "bin/" fail on the empty segment and "bin/../app.dll" fails on "..".
        return path.Split('/', '\\').All(p => p is ({ Length: > 0 } and not "." and not "..")
                                               && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
    }

    public static string Sha256Of(string file)
    {
        using var s = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(s));
    }

    /// <summary>A downloaded file is kept only if it is exactly the file the manifest asked for.</summary>
    public static bool Matches(string file, UpdateFile expected) =>
        File.Exists(file) && new FileInfo(file).Length == expected.Size &&
        string.Equals(Sha256Of(file), expected.Sha256, StringComparison.OrdinalIgnoreCase);
}
