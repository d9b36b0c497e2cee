/*
 * Tests, ignoring case and slash direction, whether a path lies inside a folder.
 */
namespace Selsatro.AntiCheat.Layer2;

public static class Paths
{
    /// <summary>Component-bounded: <c>IsUnder(@"d:\steamlibrary-trap", @"d:\steam")</c> is false.</summary>
    public static bool IsUnder(string? path, string dir)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(dir))
        {
            return false;
        }

        // Trimming and then appending one backslash turns d:\steam and d:\steam\ alike into
        // d:\steam\, so the folder itself does not count as under itself.
        var prefix = dir.Replace('/', '\\').TrimEnd('\\') + '\\';
        return path.Replace('/', '\\').StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
