/*
 * Builds the Persian ordinal word for 1 to 100 from fixed word tables. Numbers under 20 come
 * straight from a table. Larger numbers join a tens word and a ones ordinal with a conjunction,
 * and round tens use their own ordinal form.
 */
namespace Selsatro.Launcher;

/// <summary>1..100 → the Persian ordinal. Out of range → null.</summary>
public static class Ordinals
{
    /// <summary>
    /// Index 0 is an empty placeholder so that a digit can index the table directly.
    /// </summary>
    private static readonly string[] Ones =
    [
        "", "اول", "دوم", "سوم", "چهارم", "پنجم", "ششم", "هفتم", "هشتم", "نهم",
    ];

    private static readonly string[] Teens =
    [
        "دهم", "یازدهم", "دوازدهم", "سیزدهم", "چهاردهم",
        "پانزدهم", "شانزدهم", "هفدهم", "هجدهم", "نوزدهم",
    ];

    /// <summary>
    /// The first two entries are never read, because this table is only used for 20 and above.
    /// </summary>
    private static readonly string[] TensCardinal =
    [
        "", "", "بیست", "سی", "چهل", "پنجاه", "شصت", "هفتاد", "هشتاد", "نود",
    ];

    private static readonly string[] TensOrdinal =
    [
        "", "", "بیستم", "سی\u200Cام", "چهلم", "پنجاهم",
        "شصتم", "هفتادم", "هشتادم", "نودم",
    ];

    public static string? Persian(long n)
    {
        if (n is < 1 or > 100) return null;
        if (n == 100) return "صدم";
        var i = (int)n;
        if (i < 10) return Ones[i];
        if (i < 20) return Teens[i - 10];
        var tens = i / 10;
        var ones = i % 10;
        if (ones == 0) return TensOrdinal[tens];
        // For 35 this gives TensCardinal[3] + " و " + Ones[5]. A trailing 1 uses "یکم" rather than
        // Ones[1], so 21 is TensCardinal[2] + " و " + "یکم".
        return TensCardinal[tens] + " و " + (ones == 1 ? "یکم" : Ones[ones]);
    }
}
