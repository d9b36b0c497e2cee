/*
 * Logs a periodic summary of the running game's memory layout to the checker log, and never
 * reports a detection. Scan takes the game's process id and resets the stored baseline when that
 * id changes. It then takes a fresh measurement and writes it only when it differs from the
 * previous reading or ten minutes have passed since the last write. Measure opens the process,
 * collects module ranges, walks up to 80,000 regions and hands both to GameMapRules.Summarize. It
 * returns null on any failure, so the caller stays silent.
 */
namespace Selsatro.AntiCheat.Service.Windows;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selsatro.AntiCheat.Layer2;

public sealed class GameMapScanner : ILayer2Scanner
{
    /// <summary>
    /// The measurement function defaults to Measure; a null result means no reading and leaves the
    /// baseline untouched.
    /// </summary>
    private readonly Func<int, GameMapReport?> _measure;
    private readonly Action<string> _note;
    private GameMapReport? _last;
    private int _lastGame;
    /// <summary>
    /// Starting at MinValue makes the first successful reading always get logged, because UtcNow
    /// minus MinValue is far more than ten minutes.
    /// </summary>
    private DateTimeOffset _lastWrite = DateTimeOffset.MinValue;

    public GameMapScanner(Func<int, GameMapReport?>? measure = null, Action<string>? note = null)
    {
        _measure = measure ?? Measure;
        _note = note ?? CheckerLog.Write;
    }

    public string Name => "map";
    public bool NeedsGame => true;
    public TimeSpan MinGap => TimeSpan.FromSeconds(30);

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        // Value throws if GamePid is null; NeedsGame being true is the only thing in this class
        // tied to a game being present.
        int pid = context.GamePid!.Value;
        if (pid != _lastGame)
        {
            _lastGame = pid;
            _last = null; // a new game gets its own baseline
        }

        GameMapReport? now = _measure(pid);
        if (now is null)
        {
            return []; // cannot read the map right now - say nothing, do not let a blind reading stand in for a clean one
        }

        // Log a picture on a change, and refresh one after ten minutes of quiet, so the log shows this runs
        // without filling up with a line every half minute.
        if (GameMapRules.Changed(_last, now) || DateTimeOffset.UtcNow - _lastWrite > TimeSpan.FromMinutes(10))
        {
            _note(now.Describe());
            _lastWrite = DateTimeOffset.UtcNow;
        }

        // The baseline moves on every successful reading, logged or not, so Changed compares
        // consecutive readings rather than against the last logged picture.
        _last = now;
        return []; // an observation, not an accusation - whether it means anything is the reader's call
    }

    /// <summary>
    /// The game's memory, read the way a debugger reads it - no thread is added to it and nothing of it is changed - then sorted.
    /// Attaching a debugger is what stalls it for a second without injecting a thing, so this goes around that instead of through it.
    /// </summary>
    public static GameMapReport? Measure(int pid)
    {
        nint handle = Win32.OpenForMemoryMap(pid);
        if (handle == nint.Zero)
        {
            return null;
        }

        try
        {
            // Module ranges come from a separate enumeration by pid, while the region walk uses
            // the open handle.
            List<ModuleRange> modules = [.. Win32.ModuleEntries(pid).Select(m => m.Range)];
            if (modules.Count == 0)
            {
                return null; // cannot say where the image ends - say nothing
            }

            return GameMapRules.Summarize(Win32.MemoryMap(handle, maxRegions: 80_000), modules);
        }
        catch (Win32Exception)
        {
            return null;
        }
        finally
        {
            Win32.CloseHandle(handle);
        }
    }
}
