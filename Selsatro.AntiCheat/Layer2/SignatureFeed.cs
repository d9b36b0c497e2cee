/*
 * Turns feed bytes into a version and a list of CheatSignature, or null when any check fails.
 * Parse checks the size, deserializes, checks the envelope, and then validates each entry's name,
 * field selector, phrases and hashes. One bad entry discards the whole feed rather than being
 * skipped. The hash limit counts across all entries together.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// The signature feed: <c>{"version": N, "names": [...]}</c>.
/// Bounded, validated, all-or-nothing; an invalid feed keeps the built-in list.
/// </summary>
public static class SignatureFeed
{
    public const int MaxNames = 500;
    public const int MinPhraseLength = 5; // a whole phrase, never a stray token
    /// <summary>
    /// That is 393216 bytes; an empty array is rejected as well.
    /// </summary>
    public const int MaxFileBytes = 384 * 1024;
    public const int MaxHashes = 2500;

    /// <summary>
    /// Web defaults make property matching case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public sealed record File(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("names")] IReadOnlyList<Entry>? Names);

    public sealed record Entry(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("phrases")] IReadOnlyList<string>? Phrases,
        [property: JsonPropertyName("where")] string? Where = null,
        [property: JsonPropertyName("sha256")] IReadOnlyList<string>? Sha256 = null);

    /// <summary>
    /// A missing where means All, and any unrecognized value maps to None, which Parse rejects; the
    /// match is case-sensitive, so ALL fails.
    /// </summary>
    private static IdentityField FieldsOf(string? where) => where switch
    {
        null or "all" => IdentityField.All,
        "identity" => IdentityField.Identity,
        "files" => IdentityField.FileName | IdentityField.OriginalFilename,
        _ => IdentityField.None,
    };

    public static (int Version, IReadOnlyList<CheatSignature> Names)? Parse(byte[] json)
    {
        if (json.Length is > MaxFileBytes or 0)
        {
            return null;
        }

        File? file;
        try
        {
            file = JsonSerializer.Deserialize<File>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }

        // A version of 0 or below, a missing names array, an empty one, or more than 500 entries
        // all fail.
        if (file is null || file.Version < 1 || file.Names is not { Count: > 0 and <= MaxNames })
        {
            return null;
        }

        var result = new List<CheatSignature>();
        var hashes = 0;
        foreach (var e in file.Names)
        {
            var fields = FieldsOf(e.Where);
            var sha = e.Sha256 ?? [];
            var phrases = e.Phrases ?? [];
            // Each entry needs a name of 1 to 64 characters, a known where, at most 8 phrases and
            // 64 hashes, and at least one phrase or hash.
            if (e.Name is not { Length: > 0 and <= 64 } || fields == IdentityField.None ||
                phrases.Count > 8 || sha.Count > 64 || (phrases.Count == 0 && sha.Count == 0))
            {
                return null;
            }

            var accepted = new List<string>();
            foreach (var p in phrases)
            {
                // A phrase with fewer than five characters besides spaces is a stray token
                // that would match almost anything.
                var normalized = CheatSignatures.Normalize(p).Trim();
                // The raw phrase may have at most 64 characters, and its normalized form, with
                // spaces removed, must keep at least MinPhraseLength characters.
                if (p is null || p.Length > 64 || normalized.Replace(" ", "").Length < MinPhraseLength)
                {
                    return null;
                }
                // The raw phrase is stored, not its normalized form.
                accepted.Add(p);
            }

            var hashList = new List<string>();
            foreach (var h in sha)
            {
                // Because of short-circuiting, the running count rises only for hashes of exactly
                // 64 hex digits, so the 2501st such hash in the feed fails it.
                if (h is null || h.Length != 64 || !h.All(Uri.IsHexDigit) || ++hashes > MaxHashes)
                {
                    return null;
                }
                // Lowercasing makes hex that differs only in case compare equal.
                hashList.Add(h.ToLowerInvariant());
            }

            // An empty hash list is stored as null, the same as the record's default.
            result.Add(new CheatSignature(e.Name, accepted, fields, hashList.Count > 0 ? hashList : null));
        }

        return (file.Version, result);
    }
}
