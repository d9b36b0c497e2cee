/*
 * Picks the cs2 client process from all processes named cs2. Dedicated servers are dropped, and a
 * process whose executable sits under game\bin\win64 is preferred. The two public helpers are the
 * path and command-line tests used for that choice.
 */
using System.Diagnostics;

namespace Selsatro.AntiCheat.Service.Windows;

/// <summary>
/// The one place these scanners agree on which process is the game.
/// cs2.exe's executable name takes a client and a dedicated server alike, so the name on its own is not enough -
/// a dedicated server carrying the same name has to be turned away, not treated as a second game to scan.
/// </summary>
public static partial class GameLocator
{
    /// <summary>The client's pid, <c>null</c> when there is no client — a dedicated host alone still returns nothing.
    /// <para>
    /// Among the remaining processes, one installed under the game's own folder is preferred.
    /// </para></summary>
    public static int? Cs2Pid()
    {
        // Every Process returned here is disposed in the finally block, including the ones that
        // were never chosen.
        var processes = Process.GetProcessesByName("cs2");
        try
        {
            var candidates = new List<Process>();
            foreach (var process in processes)
            {
                if (IsDedicatedServer(process)) continue;
                candidates.Add(process);
            }

            // For example, a copy under ...\game\bin\win64\cs2.exe is chosen ahead of a cs2.exe
            // elsewhere; when none matches, the first candidate is used.
            var client = candidates.FirstOrDefault(p => IsGameInstallPath(Win32.ProcessPath(p.Id)))
                         ?? candidates.FirstOrDefault();
            // Only the pid leaves this method, because the chosen Process object is disposed in
            // the finally block.
            return client?.Id;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    private static readonly Dictionary<(int Pid, DateTime Started), bool> Servers = [];

    /// <summary>True only when the executable is installed where cs2.exe belongs: <c>game\bin\win64</c>.
    /// An unresolvable path answers false.
    /// </summary>
    public static bool IsGameInstallPath(string? path) =>
        path is not null && path.Replace('/', '\\')
            .EndsWith(@"\game\bin\win64\cs2.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>A dedicated-server command line carries one argument, <c>-dedicated</c>. Only the exact token counts — never a switch
    /// that merely contains it.</summary>
    public static bool IsServerCommandLine(string? commandLine) =>
        commandLine is { Length: > 0 } && commandLine.Split([' ', '\t']).Any(
            a => a.Equals("-dedicated", StringComparison.OrdinalIgnoreCase));

}
