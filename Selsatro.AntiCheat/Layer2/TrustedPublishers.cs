/*
 * Decides whether a certificate subject names a publisher on a fixed allow-list. The subject is
 * split on commas outside double quotes, only O and CN fields are kept, and each value is reduced
 * by Normalize before an exact set lookup against the equally reduced Organizations list.
 */
using System.Linq;

namespace Selsatro.AntiCheat.Layer2;

/// <summary>Organizations whose signature marks a publisher as trusted.</summary>
public static class TrustedPublishers
{
    /// <summary>A subject is trusted when one of its fields names a known organization. The whole
    /// field must match after normalization, not merely appear inside it.</summary>
    public static bool IsTrusted(string? subject)
    {
        // Null, empty or whitespace-only subjects are never trusted.
        if (string.IsNullOrWhiteSpace(subject)) return false;
        foreach (var part in Fields(subject!))
        {
            var i = part.IndexOf('=');
            // A part with no '=' or one starting with '=' has no field name and is skipped.
            if (i <= 0) continue;
            // Trimming lets a name preceded by a space after the comma, such as " O", still match.
            var name = part[..i].Trim();
            if (!name.Equals("O", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("CN", StringComparison.OrdinalIgnoreCase)) continue;
            // The value is everything after the first '=', so an equals sign inside the value is
            // kept.
            if (Known.Contains(Normalize(part[(i + 1)..]))) return true;
        }
        return false;
    }

    private static IEnumerable<string> Fields(string subject)
    {
        var start = 0;
        var quoted = false;
        for (var i = 0; i < subject.Length; i++)
        {
            // A double quote toggles quoting, so O="Foo, Inc." stays one field; an unbalanced
            // quote keeps the rest of the subject in a single field.
            if (subject[i] == '"') quoted = !quoted;
            else if (subject[i] == ',' && !quoted) { yield return subject[start..i]; start = i + 1; }
        }
        yield return subject[start..];
    }

    /// <summary>
    /// Only letters, digits and spaces survive, lowercased: "Logitech Europe S.A." and "Logitech
    /// Europe SA" both become "logitech europe sa".
    /// </summary>
    private static string Normalize(string value) =>
        new(value.Trim().Trim('"').Where(c => char.IsLetterOrDigit(c) || c == ' ').Select(char.ToLowerInvariant).ToArray());

    public static readonly IReadOnlyList<string> Organizations = new[]
    {
        "Microsoft Corporation", "Microsoft Windows", "Microsoft Windows Hardware Compatibility Publisher",
        "Valve Corp", "Valve Corporation",
        "NVIDIA Corporation", "Advanced Micro Devices Inc", "Intel Corporation", "Realtek Semiconductor Corp",
        "Logitech Inc", "Logitech Europe SA", "Logitech Europe S.A.",
        "Razer USA Ltd", "Razer Inc", "Corsair Memory Inc", "CORSAIR MEMORY INC",
        "SteelSeries ApS", "SteelSeries Inc",
        "ASUSTeK Computer Inc", "ASUSTeK COMPUTER INC", "MICRO-STAR INTERNATIONAL CO LTD", "Micro-Star International Co Ltd",
        "Guru3D", "Guru3D.com", "Unwinder",
        "OBS Project", "Open Broadcaster Software",
        "Discord Inc", "Telegram FZ-LLC", "Telegram Messenger LLP",
        "Overwolf Ltd", "Overwolf Ltd.", "Medal B.V.", "Medal Tv Inc", "Medal.tv",
        "Kaspersky Lab", "AO Kaspersky Lab", "Kaspersky Lab JSC",
        "ESET spol s r.o", "ESET spol. s r.o.", "Bitdefender SRL", "Bitdefender Srl",
        "Avast Software s.r.o.", "AVG Technologies USA LLC", "Gen Digital Inc",
        "NortonLifeLock Inc", "Symantec Corporation", "McAfee LLC", "McAfee Inc",
        "Malwarebytes Inc", "Malwarebytes Corporation",
        "Trend Micro Inc", "Sophos Ltd", "Sophos Limited",
    };

    /// <summary>
    /// Built once from Organizations, so spelling variants that normalize alike collapse to one
    /// entry.
    /// </summary>
    private static readonly HashSet<string> Known =
        new(Organizations.Select(Normalize), StringComparer.Ordinal);
}
