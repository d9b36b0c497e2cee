/*
 * Builds the full scanner list and the Layer2Monitor that runs it. The host owns the InputWatcher
 * shared with InputScanner and the HandleScanner whose Unexamined count it exposes. Closing
 * processes, error logging and audit logging are all switched on together by closeThings.
 */
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;
public sealed class Layer2Host : IDisposable
{
    private readonly InputWatcher _input = new();
    private readonly HandleScanner _handles;

    public Layer2Monitor Monitor { get; }
    public int Unexamined => _handles.Unexamined;

    public Layer2Host(IReadOnlySet<int> ownPids, bool closeThings)
    {
        // The watcher is started before any scanner exists, so Running already reflects the hook
        // state; Start can block for up to 3 seconds.
        _input.Start();
        _handles = new HandleScanner(ownPids);

        ILayer2Scanner[] scanners =
        [
            new ProcessScanner(ownPids),
            _handles,
            new OverlayScanner(ownPids),
            new ModuleScanner(),
            new InputScanner(_input),
            new DriverScanner(),
            new ThreadModuleScanner(),
            new GameMapScanner(),
            new MemoryIntegrityScanner(ownPids),
            new MasqueradeScanner(ownPids),
            new RecentRunScanner(),
            new SelfProtectionScanner(ownPids),
        ];

        // With closeThings false, a NoCloser is used and neither error nor audit callbacks are
        // passed.
        Monitor = new Layer2Monitor(
            scanners,
            closer: closeThings ? new ProcessCloser(ownPids) : new NoCloser(),
            findGame: GameLocator.Cs2Pid,
            onFailure: closeThings ? CheckerLog.Failure : null,
            onNote: closeThings ? CheckerLog.Write : null);
    }

    /// <summary>
    /// Only the input watcher is disposed here; this stops its hook thread.
    /// </summary>
    public void Dispose() => _input.Dispose();
}
