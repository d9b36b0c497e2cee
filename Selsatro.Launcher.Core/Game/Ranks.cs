/*
 * Maps an XP total to one of 18 competitive ranks through three parallel tables read with the same
 * index: Thresholds holds each rank's starting XP, Names its label and Shields its badge colours.
 * IndexFor finds the index that every other lookup uses. Progress measures how far the player is
 * through that rank's band, and IndexByName goes from a label back to the index. The three lists
 * must keep the same length and order, or an index taken from one reads the wrong entry in
 * another.
 */

namespace Selsatro.Launcher.Game;

/// <summary>The GC ladder: 18 CS2 competitive ranks with XP bands, from Silver I at 0.</summary>
public static class Ranks
{
    /// <summary>In order, easiest to hardest: <c>Thresholds[i]</c> is the XP this rank starts at,
    /// so a player at 0 XP is a Silver I and someone past the top still reads The Global Elite.</summary>
    public static readonly IReadOnlyList<int> Thresholds =
    [
        0, 1_000, 2_500, 4_500, 7_500, 12_000, 17_500, 24_000, 31_500,
        40_000, 50_000, 61_000, 73_000, 86_000, 100_000, 115_000, 132_000, 150_000,
    ];

    /// <summary>Same order as <see cref="Thresholds"/>.</summary>
    public static readonly IReadOnlyList<string> Names =
    [
        "Silver I", "Silver II", "Silver III", "Silver IV", "Silver Elite", "Silver Elite Master",
        "Gold Nova I", "Gold Nova II", "Gold Nova III", "Gold Nova Master",
        "Master Guardian I", "Master Guardian II", "Master Guardian Elite",
        "Distinguished Master Guardian", "Legendary Eagle", "Legendary Eagle Master",
        "Supreme Master First Class", "The Global Elite",
    ];

    /// <summary>The i-th rank's own badge colours: background and mark.</summary>
    public static readonly IReadOnlyList<(string Background, string Mark)> Shields =
    [
        ("#2A2E33", "#B8C0C8"), ("#2A2E33", "#B8C0C8"), ("#2A2E33", "#B8C0C8"), ("#2A2E33", "#B8C0C8"), ("#2A2E33", "#D5DCE3"), ("#2A2E33", "#E6ECF2"),
        ("#3A2A0E", "#E9B44C"), ("#3A2A0E", "#E9B44C"), ("#3A2A0E", "#F0C462"), ("#3A2A0E", "#FFD37A"),
        ("#14303A", "#7CEBE1"), ("#14303A", "#7CEBE1"), ("#14303A", "#9AF2EA"), ("#14303A", "#B8FFF6"),
        ("#1E2C3A", "#8FC7F0"), ("#1E2C3A", "#A9D6FA"),
        ("#2A1E3A", "#C9A7F0"),
        ("#3A1512", "#FF6B5B"),
    ];

    /// <summary>The rank for <paramref name="xp"/>: the highest band it has reached, so 17500 is
    /// already Gold Nova I rather than still Silver Elite Master. Never below 0, and a value past the top stays The Global Elite.</summary>
    public static int IndexFor(int xp) =>
        Math.Max(0, Thresholds.Count(t => xp >= t) - 1);

    /// <summary>0..1 through the CURRENT band toward the next; 1.0 at The Global Elite, which
    /// has no next band.</summary>
    public static double Progress(int xp)
    {
        // For 5000 XP the thresholds 0, 1000, 2500 and 4500 are reached, four in all, so i is 3
        // (Silver IV). Negative XP reaches none and is lifted to 0.
        int i = IndexFor(xp);
        if (i >= Thresholds.Count - 1)
        {
            return 1;
        }

        // This is the fraction of the gap between this rank's start and the next: 5000 XP gives
        // (5000 - 4500) / (7500 - 4500) ≈ 0.17. The clamp only bites for negative XP, which sits
        // at index 0 and would otherwise give a negative fraction.
        return Math.Clamp((double)(xp - Thresholds[i]) / (Thresholds[i + 1] - Thresholds[i]), 0, 1);
    }

    /// <summary>The rank's index for a name such as "Gold Nova III", matched case-insensitively; 0 when unknown.</summary>
    public static int IndexByName(string name)
    {
        for (int i = 0; i < Names.Count; i++)
        {
            if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        // An unknown or null name lands on 0, the same as Silver I, so the result alone cannot
        // tell the two apart.
        return 0;
    }
}
