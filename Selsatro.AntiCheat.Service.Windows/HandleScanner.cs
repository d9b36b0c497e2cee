/*
 * Looks for other processes that hold handles to the game process or its threads. Every handle is
 * compared against the game's own process handle and thread handles. Holders that HandleRules
 * deems trusted are skipped before any open attempt. Holders that can't be opened are counted in
 * Unexamined and are never flagged. A round can return "game_handle_open",
 * "cs2_thread_manipulation", both or neither. All handles opened during the round are closed in
 * the finally block, even when it ends with an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

public sealed class HandleScanner : ILayer2Scanner
{
    private IReadOnlySet<int> _own;
    private const int ErrorInvalidParameter = 87;
    private const int MaxHandlesPerProgram = 4000;              // a busy browser holds thousands; the head is signal enough
    private readonly Func<string, SignatureState> _signer;

    public HandleScanner(IReadOnlySet<int> ownPids, Func<string, SignatureState>? signer = null)
    { _own = ownPids; _signer = signer ?? Authenticode.Check; }
    public string Name => "handles";
    public bool NeedsGame => true;
    public TimeSpan MinGap => TimeSpan.FromSeconds(12);

    // How many holders could not be examined last round, for the heartbeat.
    public int Unexamined { get; private set; }

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        // The value is read without a null check, so the scan must only run with a game pid set.
        var game = context.GamePid!.Value;          // non-null: NeedsGame
        var own = Win32.OpenProcess(Win32.ProcessQueryLimited, inherit: false, game);
        if (own == IntPtr.Zero)
        {
            // ERROR_INVALID_PARAMETER: the game is not open to us, and the round carries no verdict.
            var refused = Marshal.GetLastWin32Error();
            // Any other failure code is thrown instead of being reported as an empty round.
            if (refused == ErrorInvalidParameter) return [];
            throw new Win32Exception(refused);
        }
        // If this returns zero, only process handles are listed, so the thread check sees an empty
        // list and is skipped.
        var ownThread = Win32.OpenOwnThread();
        var gameThreads = new List<IntPtr>();
        try
        {
            List<Win32.HandleEntry> handles;
            List<Win32.HandleEntry> threads;
            if (ownThread == IntPtr.Zero)
            {
                handles = Win32.ProcessHandles(own, Environment.ProcessId);
                threads = [];
            }
            else
                (handles, threads) = Win32.ProcessAndThreadHandles(own, ownThread, Environment.ProcessId);
            var windowsDir = SystemFolders.Windows;
            var steam = SteamFolders.Roots();
            var flagged = new List<int>();
            var threadFlagged = new List<int>();
            var unexamined = 0;

            // The game's handles to itself are dropped, along with handles whose access can't
            // reach memory; the rest are grouped per holder pid.
            foreach (var holder in handles
                .Where(h => h.Pid != game && HandleRules.GrantsMemoryAccess(h.Access))
                .GroupBy(h => h.Pid))
            {
                if (IsTrusted(holder.Key, windowsDir, steam)) continue;
                var program = Win32.OpenForHandleCompare(holder.Key);
                // A holder that can't be opened for comparison is counted, not flagged.
                if (program == IntPtr.Zero) { unexamined++; continue; }
                try
                {
                    // PointsTo returns a nullable result; only true flags the holder, and each
                    // holder is checked against at most 4000 of its handles.
                    if (holder.Take(MaxHandlesPerProgram).Any(h => Win32.PointsTo(program, h.Handle, own) is true))
                        flagged.Add(holder.Key);
                }
                finally { Win32.CloseHandle(program); }
            }
            // Trusted holders are skipped BEFORE any open attempt.
            var threatThreads = threads
                .Where(h => h.Pid != game && ThreadRules.GrantsManipulation(h.Access))
                .GroupBy(h => h.Pid)
                .Where(g => !IsTrusted(g.Key, windowsDir, steam))
                .ToList();
            // The game's threads are only opened if some untrusted holder has a manipulating
            // thread handle.
            if (threatThreads.Count > 0)
            {
                foreach (var tid in Win32.ThreadIds(game))
                {
                    var thread = Win32.OpenThreadForQuery(tid);
                    if (thread != IntPtr.Zero) gameThreads.Add(thread);
                }
                foreach (var holder in threatThreads)
                {
                    // Nothing to compare a copy against: the game's threads could not be opened.
                    var program = gameThreads.Count == 0 ? IntPtr.Zero : Win32.OpenForHandleCompare(holder.Key);
                    if (program == IntPtr.Zero) { unexamined++; continue; }
                    try
                    {
                        if (holder.Take(MaxHandlesPerProgram)
                            .Any(h => Win32.PointsToAny(program, h.Handle, gameThreads) is true))
                            threadFlagged.Add(holder.Key);
                    }
                    finally { Win32.CloseHandle(program); }
                }
            }

            // Only about this round's examinations.
            Unexamined = unexamined;

            var detections = new List<Detection>();
            if (flagged.Count > 0)
                detections.Add(new Detection("game_handle_open", flagged));
            if (threadFlagged.Count > 0)
                detections.Add(new Detection("cs2_thread_manipulation", threadFlagged));
            return detections;
        }
        finally
        {
            foreach (var thread in gameThreads) Win32.CloseHandle(thread);
            if (ownThread != IntPtr.Zero) Win32.CloseHandle(ownThread);
            Win32.CloseHandle(own);
        }
    }

    /// <summary>
    /// When the path can't be read, the holder is judged as Unverified without calling the signer.
    /// </summary>
    private bool IsTrusted(int pid, string windowsDir, IReadOnlyList<string> steam)
    {
        var path = Win32.ProcessPath(pid);
        return HandleRules.IsTrusted(
            new Holder(pid, path, path is null ? SignatureState.Unverified : _signer(path)),
            _own, windowsDir, steam);
    }
}
