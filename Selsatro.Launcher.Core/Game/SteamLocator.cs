/*
 * Locates the Steam install folder and the CS2 game folder. Detect prefers folders the player
 * supplied when they pass IsSteamFolder or IsCs2Folder. Otherwise it reads Steam's path from the
 * registry, expands it into every library listed in libraryfolders.vdf, and takes the first one
 * that holds CS2. A registry or vdf that cannot be read yields null or a shorter list instead of
 * an exception.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Selsatro.Launcher.Game;

/// <summary>
/// Finds Steam, and CS2 across every library it has, from this machine's registry and file tree.
/// </summary>
public static partial class SteamLocator
{
    /// <summary>The folder CS2 lives in under <c>steamapps/common</c>.</summary>
    const string GameFolder = "Counter-Strike Global Offensive";

    /// <summary>One entry of <c>steamapps/libraryfolders.vdf</c>, pulling just the path.</summary>
    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex PathLine();

    /// <summary>Where Steam and CS2 are: a valid folder the player chose wins, otherwise the registry and Steam's libraries.</summary>
    public static SteamPaths Detect(string? steamOverride = null, string? cs2Override = null)
    {
        // An override that fails its check is dropped silently, and detection falls back with the
        // Manual flag left false.
        bool steamManual = IsSteamFolder(steamOverride);
        string? steam = steamManual ? steamOverride : FromRegistry();
        bool cs2Manual = IsCs2Folder(cs2Override);
        // A valid CS2 override stands even when Steam was not found; without one, CS2 is searched
        // for only once a Steam folder is known.
        string? cs2 = cs2Manual ? cs2Override : steam is null ? null : FindCs2(Libraries(steam));
        return new SteamPaths(steam, cs2, steamManual, cs2Manual);
    }

    /// <summary>The Steam install folder from the registry, or null when it is missing or does not exist.</summary>
    internal static string? FromRegistry()
    {
        try
        {
            using RegistryKey? steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            string? steamPath = steam?.GetValue("SteamPath") as string;
            // The value must be non-empty and name an existing directory; GetFullPath then returns
            // it in full, normalised form.
            return steamPath is { Length: > 0 } && Directory.Exists(steamPath) ? Path.GetFullPath(steamPath) : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>Whether <paramref name="folder"/> holds steam.exe.</summary>
    public static bool IsSteamFolder(string? folder) =>
        !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, "steam.exe"));

    /// <summary>Whether <paramref name="folder"/> exists and is the CS2 game folder itself.</summary>
    public static bool IsCs2Folder(string? folder) =>
        !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder)
        && string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)), GameFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>The library roots: Steam's own, then any other drive's, in the file's own order.</summary>
    internal static IReadOnlyList<string> Libraries(string steamFolder)
    {
        List<string> libraries = [steamFolder];
        try
        {
            string vdf = Path.Combine(steamFolder, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                // Each match captures the quoted value after "path", so a line "path"
                // "D:\\SteamLibrary" captures D:\\SteamLibrary, which the next step turns into
                // D:\SteamLibrary.
                foreach (Match m in PathLine().Matches(File.ReadAllText(vdf)))
                {
                    // The vdf escapes backslashes; collapse them to get the real path.
                    string lib = m.Groups[1].Value.Replace(@"\\", @"\");
                    // A path already in the list, compared ignoring case, is not added again, and
                    // first-seen order is kept.
                    if (lib.Length > 0 && !libraries.Contains(lib, StringComparer.OrdinalIgnoreCase))
                    {
                        libraries.Add(lib);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable file leaves the libraries found so far, Steam's own at least.
        }

        return libraries;
    }

    /// <summary>The CS2 folder across <paramref name="libraries"/>, or null.</summary>
    internal static string? FindCs2(IEnumerable<string> libraries)
    {
        // Libraries are tried in order, so Steam's own folder is checked first, and the first
        // library holding the game folder wins.
        foreach (string library in libraries)
        {
            string cs2 = Path.Combine(library, "steamapps", "common", GameFolder);
            if (Directory.Exists(cs2))
            {
                return cs2;
            }
        }

        return null;
    }
}
