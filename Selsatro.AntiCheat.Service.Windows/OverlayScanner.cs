/*
 * Finds visible overlay-styled windows from other processes that cover the game's largest visible
 * window, and reports their owning pids. One snapshot of top-level windows is used twice. The
 * first pass picks the game's window box. The second pass filters every other window: first by
 * extended style, visibility and cloaking, then by cover, then by owner process, install location
 * and signature. Only windows that pass every filter reach OverlayRules.Suspicious.
 */
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

/// <summary>
/// Flags top-level windows of other processes that are styled as overlays and cover the game's window.
/// This asks the shell which top-level windows exist and which process owns each one, then runs the overlay rules.
/// Windows of our own processes and of system UI hosts are skipped.
/// </summary>
public sealed class OverlayScanner(IReadOnlySet<int> ownPids, Func<string, SignatureState>? signer = null) : ILayer2Scanner
{
    /// <summary>
    /// The signer takes an executable path; it defaults to Authenticode.Check and can be replaced,
    /// for example in tests.
    /// </summary>
    private readonly Func<string, SignatureState> _signer = signer ?? Authenticode.Check;
    private IReadOnlySet<int> _ownPids = ownPids;

    public string Name => "overlays";
    public bool NeedsGame => true;

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        // If GamePid is null, reading .Value throws InvalidOperationException.
        int gamePid = context.GamePid!.Value;
        // Both passes read this one snapshot, so the game box and the candidate windows come from
        // the same moment.
        var windows = Win32.TopLevelWindows();

        // A cover set only makes sense against the window the player is actually playing in.
        Box? game = null;
        // The largest visible window of the game pid wins: with windows of 800x600 and 1920x1080,
        // the 1920x1080 box is used.
        foreach (var (hwnd, pid) in windows)
        {
            if (pid != gamePid || !Win32.IsWindowVisible(hwnd) || !Win32.GetWindowRect(hwnd, out var r)) continue;
            var box = new Box(r.Left, r.Top, r.Right, r.Bottom);
            if (game is null || box.Area > game.Value.Area) game = box;
        }
        // No game window was found, or its Area is 0, so there is nothing to cover and no
        // detection.
        if (game is not { Area: not 0 }) return [];

        // A set, so a process with several covering windows is reported once.
        var offenders = new HashSet<int>();
        foreach (var (hwnd, ownerPid) in windows)
        {
            if (ownerPid == gamePid) continue;

            var exStyle = Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE).ToInt64();
            if (!OverlayRules.HasOverlayStyle(exStyle)) continue;
            // The cheap style test runs first; the visibility, cloak, rect, path and signer calls
            // happen only for windows that pass it.
            if (!Win32.IsWindowVisible(hwnd) || Win32.IsCloaked(hwnd)) continue;
            if (!Win32.GetWindowRect(hwnd, out var r)) continue;

            var box = new Box(r.Left, r.Top, r.Right, r.Bottom);
            if (!OverlayRules.Covers(box, game.Value)) continue;

            // It also has to belong to a process outside our own tree.
            if (_ownPids.Contains(ownerPid)) continue;

            string? path = Win32.ProcessPath(ownerPid);
            // An owner whose path cannot be resolved is skipped rather than flagged.
            if (path is null) continue;

            if (OverlayRules.IsSystemUiHost(path, SystemFolders.Windows, SystemFolders.WindowsApps)) continue;

            if (OverlayRules.Suspicious(exStyle, box, game.Value, _signer(path))) offenders.Add(ownerPid);
        }

        // All offending pids go into a single detection; an empty set returns no detection at all.
        return offenders.Count == 0
            ? []
            : [new Detection("suspicious_overlay", [.. offenders])];
    }
}
