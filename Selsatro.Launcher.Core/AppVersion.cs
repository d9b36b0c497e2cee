/*
 * Reads the running build's version once, when the type is first used, and compares it with
 * version text from the server, always as three-part versions.
 */
using System.Reflection;

namespace Selsatro.Launcher;

/// <summary>
/// The launcher build version (the AssemblyVersion stamped by Directory.Build.props),
/// plus the small consistency rules around it used by health/update handling.
/// </summary>
public static class AppVersion
{
    /// <summary>Major.Minor.Patch of this build; never less than 0.0.0.</summary>
    public static Version Current { get; } = Normalize(
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>
    /// Normalize drops any fourth part, so Text is always M.m.p, for example "1.4.0".
    /// </summary>
    public static string Text => Current.ToString(3);

    /// <summary>Missing/negative parts become 0 so stamped builds compare as expected.</summary>
    public static Version Normalize(Version v) =>
        new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>Parses "M.m.p" or null when the text isn't a version.</summary>
    public static Version? Parse(string? text) =>
        Version.TryParse(text?.Trim() ?? "", out var v) ? Normalize(v) : null;

    /// <summary>True when <paramref name="current"/> is below the server's minimum.</summary>
    public static bool Blocked(Version current, string? minVersion)
    {
        // Text that doesn't parse never blocks. With current 1.1.9, a minimum of "1.2" (read as
        // 1.2.0) blocks, while "x" does not.
        var minimum = Parse(minVersion);
        return minimum != null && current < minimum;
    }

    /// <summary>True when a server-advertised version is newer than <paramref name="current"/>.</summary>
    public static bool Newer(Version current, string? other)
    {
        // Strictly greater: an equal version, or one that differs only in a fourth part, is not
        // newer.
        var candidate = Parse(other);
        return candidate != null && candidate > current;
    }
}
