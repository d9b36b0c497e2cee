/*
 * Kills a process by pid only after KillGuard approves it, given the pid's current executable
 * path, our own pids and the system and protected folders. It then waits briefly for the process
 * to exit.
 */
using System.ComponentModel;
using System.Diagnostics;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

/// <summary>
/// Closes a denylisted process — gated by <see cref="KillGuard"/>: never the game, never the AC, and never system/protected
/// code even on a stale pid.
/// </summary>
public sealed class ProcessCloser(IReadOnlySet<int> ownPids, Func<int, string?>? pathOf = null,
    Func<IReadOnlyList<string>>? protectedDirs = null) : IProcessCloser
{
    private readonly Func<int, string?> _pathOf = pathOf ?? Win32.ProcessPath;
    private readonly Func<IReadOnlyList<string>> _protectedDirs = protectedDirs ?? SystemFolders.Protected;

    private IReadOnlySet<int> _ownPids = ownPids;

    public bool TryClose(int pid)
    {
        // The path is looked up at close time, so the guard judges whatever process holds the pid
        // right now.
        if (!KillGuard.MayClose(pid, _pathOf(pid), _ownPids, SystemFolders.Windows, _protectedDirs()))
            return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill();
            // Returns true only if the process actually exited within 1.5 seconds of the kill.
            return process.WaitForExit(1500);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // A pid that is gone, already exited or denied to us ends up here and reports false.
            return false;
        }
    }
}
