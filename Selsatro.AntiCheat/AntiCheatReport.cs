/*
 * Builds the JSON report sent to the website from a Verdict and cleans it so that only recognised
 * states, reasons, versions and digest-shaped hwids go out. From maps the verdict to its wire
 * state and always passes the result through Clean. IsClean compares a report with its cleaned
 * copy, and Versions.Clean performs the version part of that cleaning.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selsatro.AntiCheat;

/// <summary>
/// The report the plugin sends as one JSON object. <c>state</c> carries the verdict,
/// <c>reasons</c> the findings behind it.
/// </summary>
public sealed record AntiCheatReport(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("reasons")] IReadOnlyList<string> Reasons,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("hwid")] string? Hwid)
{
    /// <summary>At most this many reasons survive <see cref="Clean"/>.</summary>
    public const int MaxReasons = 12;

    /// <summary>
    /// Web defaults read property names case-insensitively and write camelCase, but the
    /// JsonPropertyName attributes fix the report's names regardless.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Clean replaces any state not in this list with "error". Every string Verdict.Wire can
    /// produce is listed, so a report built by From keeps its state.
    /// </summary>
    public static readonly IReadOnlyList<string> States = ["not_installed", "starting", "ready", "blocked", "error"];

    /// <summary>
    /// Only the verdict's Reasons go into the report, filtered by Clean; Verdict.Advice is not
    /// carried over.
    /// </summary>
    public static AntiCheatReport From(Verdict verdict, string version, string? hwid) =>
        new AntiCheatReport(verdict.Wire, verdict.Reasons, version, hwid).Clean();

    /// <summary>
    /// Replaces an unknown state with "error", drops unknown and server-only reasons and
    /// duplicates, normalises the version and drops a hwid that is not a digest.
    /// </summary>
    public AntiCheatReport Clean() => new(
        State: States.Contains(State) ? State : "error",
        Reasons: Reasons.Where(r => Selsatro.AntiCheat.Reasons.Known(r))
                  .Where(r => !Selsatro.AntiCheat.Reasons.ServerOnly.Contains(r))
                  .Distinct(StringComparer.Ordinal).Take(MaxReasons).ToList(),
        Version: Versions.Clean(Version),
        Hwid: Selsatro.AntiCheat.Hwid.LooksLikeDigest(Hwid) ? Hwid!.ToLowerInvariant() : null);

    /// <summary>True when <see cref="Clean"/> changed nothing.</summary>
    public bool IsClean()
    {
        // Clean gives the same output for the same input, so this shows whether any rule would
        // change the report; for example, a duplicate reason or a version of "1.2", which becomes
        // "1.2.0", makes this false.
        var c = Clean();
        // Reasons is compared by content, because records compare lists by reference and Clean
        // always builds a new list.
        return State == c.State && Version == c.Version && Hwid == c.Hwid
            && Reasons.SequenceEqual(c.Reasons, StringComparer.Ordinal);
    }
}

/// <summary>
/// Normalises a dotted version to three parts; anything that cannot be read
/// becomes "0.0.0".
/// </summary>
public static class Versions
{
    public static string Clean(string? version)
    {
        Version v;
        return Version.TryParse((version ?? "").Trim(), out v) && v.Major >= 0 &&
            new Version(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build)) is { } c
                ? c.ToString(3) : "0.0.0";
    }
}
