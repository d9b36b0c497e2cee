using System.Diagnostics;

namespace Selsatro.Launcher;

/// <summary>Keeps the anti-cheat running next to the app: starts it with the launcher's pid and
/// start time, retries no more often than <see cref="RestartGap"/>, and stops it on dispose.</summary>
public sealed class AntiCheatHost : IDisposable
{
    public static readonly TimeSpan RestartGap = TimeSpan.FromSeconds(10);

    private readonly string _exe;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<int, DateTime, string[]> _arguments;
    private Process? _process;
    private DateTimeOffset _lastStart = DateTimeOffset.MinValue;

    public AntiCheatHost(string? exe = null, Func<DateTimeOffset>? now = null, Func<int, DateTime, string[]>? arguments = null)
    {
        _exe = exe ?? Environment.ProcessPath ?? "";
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _arguments = arguments ?? AntiCheat.Launch.Arguments;
    }

    /// <summary>True while the anti-cheat process is alive.</summary>
    public bool Running => _process is { HasExited: false };

    /// <summary>Start the anti-cheat, or do nothing if it's alive or the gap hasn't passed since
    /// the last start. True if it's running afterwards.</summary>
    public bool EnsureRunning()
    {
        if (Running) return true;
        if (_exe.Length == 0 || _now() - _lastStart < RestartGap) return false;
        _lastStart = _now();
        try
        {
            using var app = Process.GetCurrentProcess();
            var info = new ProcessStartInfo(_exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(_exe) ?? "" };
            foreach (var a in _arguments(app.Id, app.StartTime.ToUniversalTime())) info.ArgumentList.Add(a);
            _process?.Dispose();
            _process = Process.Start(info);
            Log.Info("anti-cheat started");
            return _process != null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Warn("anti-cheat didn't start", e);
            return false;
        }
    }

    public void Dispose()
    {
        var p = _process;
        _process = null;
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                p.Kill();
                p.WaitForExit(3000);
            }
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        p.Dispose();
    }
}
