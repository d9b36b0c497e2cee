/*
 * Gates process termination: each refusal is checked in turn, and closing is allowed only if none
 * applies.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// Decides whether a flagged process may be terminated: never the system's lowest PIDs,
/// never this product's own processes, nothing under the Windows folder and nothing in
/// a protected folder.
/// </summary>
public static class KillGuard
{
    /// <param name="path">The process's current image path, or <c>null</c> if it could not
    /// be read or the process has exited.</param>
    public static bool MayClose(int pid, string? path, IReadOnlySet<int> ownPids, string windowsDir,
        IReadOnlyList<string> protectedDirs)
    {
        // PIDs 0 through 4, this product's own PIDs and an unreadable path are refused before any
        // path is tested, so an exited process is never closed.
        if (pid <= 4 || ownPids.Contains(pid) || path == null)
        {
            return false;
        }

        // Nothing under the Windows folder is closed.
        if (Paths.IsUnder(path, windowsDir))
        {
            return false;
        }

        // Any protected folder containing the path refuses; with an empty list the answer is true.
        return !protectedDirs.Any(d => Paths.IsUnder(path, d));
    }
}
