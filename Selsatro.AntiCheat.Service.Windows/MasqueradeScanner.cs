/*
 * Flags processes that run under a core system image name from a path outside the Windows folder
 * and that MasqueradeRules.Suspicious judges bad given the file's signature state. Verdicts are
 * cached per (pid, path). All hits go into one "masquerading_process" detection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

// Finds processes executing under a well-known system image's NAME from outside the
// Windows directory - a masqueraded payload. Path identity only.
public sealed class MasqueradeScanner : ILayer2Scanner
{
    private IReadOnlySet<int> _own;
    private readonly Func<string, SignatureState> _signer;
    private readonly Dictionary<(int Pid, string Path), bool> _judged = new();
    private readonly Func<IEnumerable<int>>? _processIds;

    public MasqueradeScanner(IReadOnlySet<int> ownPids, Func<string, SignatureState>? signer = null, Func<IEnumerable<int>>? processIds = null)
    { _own = ownPids; _processIds = processIds; _signer = signer ?? Authenticode.Check; }
    public string Name => "masquerade";
    public bool NeedsGame => false;
    public TimeSpan MinGap => TimeSpan.FromSeconds(9);

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        if (_judged.Count > 3000) _judged.Clear();           // memory bound; verdicts are cheap to redo
        var hits = new List<int>();
        foreach (var pid in _processIds is null ? ProcessScanner.ProcessIds() : _processIds())
        {
            if (pid <= 4 || _own.Contains(pid)) continue;
            var path = Win32.ProcessPath(pid);
            if (path is null) continue;
            var name = Path.GetFileName(path);
            // The cheap name and folder tests come first, so the signer only runs for core-named
            // images outside Windows.
            if (!MasqueradeRules.IsCoreName(name) || Paths.IsUnder(path, SystemFolders.Windows)) continue;
            // The signer runs once per pid and path; the verdict is reused until the cache is
            // cleared at 3000 entries.
            if (!_judged.TryGetValue((pid, path), out var bad))
                _judged[(pid, path)] = bad = MasqueradeRules.Suspicious(path, SystemFolders.Windows, _signer(path));
            if (bad) hits.Add(pid);
        }
        return hits.Count == 0 ? [] : [new Detection("masquerading_process", hits)];
    }
}
