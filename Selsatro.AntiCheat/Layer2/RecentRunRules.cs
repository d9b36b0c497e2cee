/*
 * Judges recorded program runs. Rot13 decodes a stored name, ExeName takes the executable name
 * from the decoded path, and LastRun reads a filetime from the raw record. IsRecentCheat combines
 * these with the recency window and a signature lookup.
 */
namespace Selsatro.AntiCheat.Layer2;

using System.Buffers.Binary;

/// <summary>
/// Rules over recorded program runs: names stored in ROT13 and a last-run timestamp at a
/// fixed offset.
/// </summary>
public static class RecentRunRules
{
    /// <summary>How long after a known cheat ran the run still counts as recent.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(90);

    /// <summary>ROT13 over ASCII letters only; every other character is kept.</summary>
    public static string Rot13(string text)
    {
        // Example: "abc" becomes "nop" and "Nop" becomes "Abc"; applying it twice returns the
        // input, and digits and punctuation pass through unchanged.
        return String.Create(text.Length, text, (span, src) =>
        {
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                span[i] = c switch
                {
                    >= 'a' and <= 'z' => (char)('a' + (c - 'a' + 13) % 26),
                    >= 'A' and <= 'Z' => (char)('A' + (c - 'A' + 13) % 26),
                    _ => c,
                };
            }
        });
    }

    /// <summary>
    /// The filetime stored at a fixed offset, or null when the data is too short or the
    /// value is out of range.
    /// </summary>
    public static DateTimeOffset? LastRun(ReadOnlySpan<byte> data)
    {
        // Needs at least 68 bytes, since the 8-byte value starts at offset 60.
        if (data.Length < RunTimesOffset + RunTimeWidth)
        {
            return null;
        }

        var ticks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(RunTimesOffset, RunTimeWidth));
        // Rejects zero and negative values; the upper bound keeps the value plus
        // FiletimeEpochTicks within DateTime.MaxValue.
        if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks - FiletimeEpochTicks)
        {
            return null;
        }

        try
        {
            // FromFileTime gives the time in the local offset; the catch returns null for any
            // value it still rejects.
            return DateTimeOffset.FromFileTime(ticks);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>The file name out of the recorded path, or null when it is not an .exe.</summary>
    public static string? ExeName(string decoded)
    {
        var name = decoded.Replace('/', '\\');
        // When there is no separator, LastIndexOf returns -1 and the whole string is kept.
        // Example: " C:/Tools/Run.EXE " gives "Run.EXE".
        name = name[(name.LastIndexOf('\\') + 1)..].Trim();
        // The length check rejects a bare ".exe".
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && name.Length > 4 ? name : null;
    }

    /// <summary>
    /// Whether the recorded run is at most five minutes ahead of the clock and no more than
    /// Window behind it.
    /// </summary>
    public static bool IsRecent(DateTimeOffset lastRun, DateTimeOffset now)
    {
        // Both ends are inclusive: with now at 12:00, runs at 12:05 and 10:30 count as recent, but
        // 12:06 and 10:29 do not.
        return lastRun <= now.AddMinutes(5) && (now - lastRun) <= Window;
    }

    /// <summary>Whether the recorded run is recent and its executable name matches a known cheat.</summary>
    public static bool IsRecentCheat(string decodedName, ReadOnlySpan<byte> data, DateTimeOffset now)
    {
        var name = ExeName(decodedName);
        if (name is null)
        {
            return false;
        }

        // The name is checked first, so a path that is not an .exe never parses the data; any
        // non-null result from CheatSignatures.Find counts as a match.
        return LastRun(data) is { } run && IsRecent(run, now)
            && CheatSignatures.Find(new ProcessIdentity(name, name, null, null, Array.Empty<string>(), false)) is not null;
    }

    private const int RunTimesOffset = 60;
    private const int RunTimeWidth = 8;
    private const long FiletimeEpochTicks = 504_911_232_000_000_000;
}
