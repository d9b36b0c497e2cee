using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

// A debugger attached to the checker would show a cheat how to look at it past every
// scan. In a release build a debugged own process is a detection, reported as an
// identifier only - the debugger's own identity is never read, named or sent.
public sealed class SelfProtectionScanner : ILayer2Scanner
{
#if DEBUG
    private const bool ReleaseBuild = false;
#else
    private const bool ReleaseBuild = true;
#endif

    private IReadOnlySet<int> _own;
    private readonly Func<int, bool> _debugged;
    private readonly bool _enabled;

    public SelfProtectionScanner(IReadOnlySet<int> ownPids, Func<int, bool>? debugged = null, bool? enabled = null)
    { _own = ownPids; _debugged = debugged ?? Win32.IsBeingDebugged; _enabled = enabled ?? ReleaseBuild; }
    public string Name => "self";
    public bool NeedsGame => false;
    public TimeSpan MinGap => TimeSpan.FromSeconds(6);

    public IReadOnlyList<Detection> Scan(ScanContext context) =>
        _enabled && (Debugger.IsAttached || _own.Any(pid => pid > 4 && _debugged(pid)))
            ? [new Detection("checker_debugged", [])]
            : [];
}
