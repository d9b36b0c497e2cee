/*
 * Tells a dedicated server from the client by its command line, which Windows gives out through
 * WMI. An answer is kept per pid and start time, so each cs2 process is asked about once.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace Selsatro.AntiCheat.Service.Windows;

public static partial class GameLocator
{
    /// <summary>Whether the process was started with <c>-dedicated</c>. A command line that cannot be read
    /// counts as the client's and is asked for again next time.</summary>
    private static bool IsDedicatedServer(Process process)
    {
        DateTime started;
        try { started = process.StartTime; }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { return false; }

        lock (Servers)
        {
            if (Servers.TryGetValue((process.Id, started), out var known)) return known;
        }
        if (CommandLine(process.Id) is not { } commandLine) return false;
        var server = IsServerCommandLine(commandLine);
        lock (Servers)
        {
            if (Servers.Count > 64) Servers.Clear();   // a bound: old pids are gone
            Servers[(process.Id, started)] = server;
        }
        return server;
    }

    private static string? CommandLine(int pid)
    {
        try
        {
            using var search = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}");
            using var rows = search.Get();
            foreach (var row in rows)
            {
                using (row) return row["CommandLine"] as string;
            }
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
        }
        return null;
    }
}
