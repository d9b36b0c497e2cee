/*
 * Turns the injected-input counts drained from InputWatcher into a synthetic_input detection,
 * using SyntheticInputRules.
 */
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

public sealed class InputScanner(InputWatcher watcher) : ILayer2Scanner
{
    public string Name => "input";
    public bool NeedsGame => true;

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        // When the hooks are not installed, the scanner reports nothing; it does not read the
        // counts as zero events.
        if (!watcher.Running) return [];

        var (mouse, keys) = watcher.Drain(context.GamePid!.Value);

        return SyntheticInputRules.Suspicious(mouse, keys, gameInFront: true)
            ? [new Detection("synthetic_input", [])]
            : [];
    }
}
