/*
 * Reports game threads whose start address lies outside every loaded module range, raising a
 * detection only when such threads show up in two scans in a row. Scan gathers thread ids with
 * start addresses, plus module ranges, through injectable functions, filters them with
 * ThreadRules.Unbacked, and passes the ids to a Persistence filter. A Win32 failure clears that
 * filter and sets Blind from the native error code, so a denied read can be told apart from a
 * clean result. StartAddresses opens each thread for query and always closes the handle.
 */
namespace Selsatro.AntiCheat.Service.Windows;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selsatro.AntiCheat.Layer2;

/// <summary>
/// Threads that start inside no image at all. Opening thread handles needs this privilege, so a service that cannot get it says so instead of reading every thread as clean.
/// </summary>
public sealed class ThreadModuleScanner : ILayer2Scanner, IBlindAware
{
    private readonly Func<int, IReadOnlyList<(uint Tid, ulong? StartAddress)>> _threads;
    private readonly Func<int, IReadOnlyList<ModuleRange>> _modules;
    private readonly Persistence<uint> _seen = new(rounds: ThreadRules.ConfirmRounds);

    public ThreadModuleScanner(Func<int, IReadOnlyList<(uint Tid, ulong? StartAddress)>>? threads = null, Func<int, IReadOnlyList<ModuleRange>>? modules = null)
    {
        _threads = threads ?? StartAddresses;
        _modules = modules ?? ((int pid) => [.. Win32.ModuleEntries(pid).Select(m => m.Range)]);
    }

    /// <summary>
    /// Blind goes back to false only after both reads succeed, so it stays set until a scan
    /// completes without an exception.
    /// </summary>
    public bool Blind { get; private set; }

    public string Name => "threads";
    public bool NeedsGame => true;

    public TimeSpan MinGap => TimeSpan.FromSeconds(10);

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        int pid = context.GamePid!.Value;
        try
        {
            IReadOnlyList<(uint Tid, ulong? StartAddress)> threads = _threads(pid);
            IReadOnlyList<ModuleRange> modules = _modules(pid);
            Blind = false;
            // An empty module list returns nothing found, since every start address would look
            // unbacked against it. The persistence history is left as it is.
            if (modules.Count == 0)
            {
                return [];
            }

            // Unbacked is a place with no file behind it; a start address that could not be read at all says nothing.
            IEnumerable<uint> found = threads.Where(t => t.StartAddress is { } a && ThreadRules.Unbacked(a, modules)).Select(t => t.Tid);

            // Seen in two scans running - a short-lived thread that ends on its own is not reported.
            return _seen.Observe(found).Count == 0 ? [] : [new Detection("unbacked_thread_start", Array.Empty<int>())];
        }
        catch (Win32Exception e)
        {
            // Only the one native error code checked here sets Blind; any other Win32 error still
            // returns nothing. Either way the history is forgotten, so a thread must again be seen
            // twice after a failure.
            Blind = e.NativeErrorCode == Win32.ErrorAccessDenied;
            _seen.Clear();
            return [];
        }
    }

    private static IReadOnlyList<(uint Tid, ulong? StartAddress)> StartAddresses(int pid)
    {
        List<(uint, ulong?)> result = [];
        foreach (uint tid in Win32.ThreadIds(pid))
        {
            nint handle = Win32.OpenThreadForQuery(tid);
            if (handle == nint.Zero)
            {
                // A thread that cannot be opened is left out of the result rather than recorded
                // with a null address.
                continue;
            }

            try
            {
                // A null start address is kept in the result; Scan treats it as no evidence.
                result.Add((tid, Win32.ThreadStartAddress(handle, tid)));
            }
            finally
            {
                Win32.CloseHandle(handle);
            }
        }

        return result;
    }
}
