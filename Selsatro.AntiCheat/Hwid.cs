/*
 * The machine fingerprint: a SHA-256 digest over the machine's readable identifiers, in the
 * order given. Blank and placeholder serials are skipped; with nothing left there is no digest.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selsatro.AntiCheat;

public static class Hwid
{
    private static readonly string[] Placeholders =
        ["To be filled by O.E.M.", "Default string", "None", "0", "System Serial Number"];

    /// <summary>Lower-case hex SHA-256 over the usable parts, or null when none is usable.</summary>
    public static string? Digest(IEnumerable<string?> parts)
    {
        var usable = parts.Select(p => p?.Trim())
            .Where(p => !string.IsNullOrEmpty(p) && !Placeholders.Contains(p, StringComparer.OrdinalIgnoreCase))
            .ToList();
        return usable.Count == 0
            ? null
            : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", usable))));
    }

    /// <summary>True for 64 hex digits in either case.</summary>
    public static bool LooksLikeDigest(string? text) =>
        text is { Length: 64 } && text.All(char.IsAsciiHexDigit);
}
