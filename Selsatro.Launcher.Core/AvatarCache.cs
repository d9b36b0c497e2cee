/*
 * Gives out profile photos only for addresses that match the site's avatar path. Each photo is
 * kept on disk as "id-version.img". A copy on disk is used first. Otherwise the photo is
 * downloaded, checked to be an image, written through a temporary file, and older versions for
 * that player are deleted. If the download fails, the newest copy on disk is returned.
 */
using System.IO;
using System.Text.RegularExpressions;
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>Keeps profile photos served by the site on disk and reuses them.</summary>
public sealed partial class AvatarCache
{
    /// <summary>
    /// A 256 KiB limit that applies to both downloads and files read from disk.
    /// </summary>
    public const int MaxBytes = 262144;
    private readonly ApiClient api;
    private readonly string? folder;

    public AvatarCache(ApiClient api, string? folder = null)
    {
        this.api = api;
        this.folder = folder;
    }

    public string Folder => folder ?? Path.Combine(AppPaths.Cache, "avatars");

    /// <summary>
    /// The pattern is anchored and allows digits for the id and only letters, digits, "_" and "-"
    /// for v. The file name built from it therefore has no path separators. Any other query makes
    /// the match fail.
    /// </summary>
    [GeneratedRegex(@"^/api/public/avatars/(?<id>\d{5,20})(?:\?v=(?<v>[A-Za-z0-9_-]{1,64}))?$")]
    private static partial Regex Address();

    /// <summary>The photo for an address the server gave out, or nothing when it is not one of them.</summary>
    public async Task<byte[]?> GetAsync(string? address, CancellationToken ct)
    {
        var match = address is null ? null : Address().Match(address);
        if (match is null || !match.Success) return null;
        var id = match.Groups["id"].Value;
        var version = match.Groups["v"].Success ? match.Groups["v"].Value : "0";
        // For example, "/api/public/avatars/12345?v=ab" becomes "12345-ab.img". Without v it
        // becomes "12345-0.img".
        var file = Path.Combine(Folder, $"{id}-{version}.img");
        var kept = Read(file);
        if (kept is not null) return kept;

        var fresh = await api.GetBytesAsync(address!, ct);
        if (fresh is not null && LooksLikeImage(fresh))
        {
            Save(id, file, fresh);
            return fresh;
        }
        // A download that failed or did not look like an image falls back to any older version
        // kept for this player.
        return Newest(id);
    }

    public static bool LooksLikeImage(byte[] b)
    {
        var n = b.Length;
        // Needs more than eight bytes because the longest signature check reads four, and the
        // limit rejects oversized data before any bytes are looked at.
        if (n <= 8 || n > MaxBytes) return false;
        // jpg / png / gif, by what the file is rather than what it claims to be
        return (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            || (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            || (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38);
    }

    private static byte[]? Read(string file)
    {
        try
        {
            // Checks the size before reading, so an oversized file is never loaded. A file that is
            // not an image is skipped like a missing one.
            if (!File.Exists(file) || new FileInfo(file).Length > MaxBytes) return null;
            var bytes = File.ReadAllBytes(file);
            return LooksLikeImage(bytes) ? bytes : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The newest copy kept for this player, when a fresh one could not be had.</summary>
    private byte[]? Newest(string id)
    {
        try
        {
            if (!Directory.Exists(Folder)) return null;
            // The id is digits only, so "12345-*" cannot match files of id "123456". Files are
            // tried newest first, and an unreadable one falls through to the next.
            foreach (var f in new DirectoryInfo(Folder).GetFiles($"{id}-*.img")
                         .OrderByDescending(f => f.LastWriteTimeUtc))
            {
                var b = Read(f.FullName);
                if (b is not null) return b;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    private void Save(string id, string file, byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = file + ".tmp";
            // Writing to ".tmp" and then moving means a write cut short never leaves a partial
            // ".img" under the real name.
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, file, overwrite: true);
            foreach (var old in new DirectoryInfo(Folder).GetFiles($"{id}-*.img"))
                if (!old.FullName.Equals(file, StringComparison.OrdinalIgnoreCase)) old.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
