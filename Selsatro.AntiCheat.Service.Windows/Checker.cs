/*
 * The checker mode of the launcher exe. The launcher's Main hands over to Run with the arguments
 * Launch parsed and a loader for the saved signature list. Run stays alive exactly as long as that
 * launcher does: it reads the machine's fingerprint and Windows facts once, then every
 * Layer2Monitor.Every runs a round (layer 1 over the facts, layer 2 through Layer2Host, closing
 * on) and serves the latest round's StatusMessage over StatusPipe.
 */
using System.ComponentModel;
using System.Diagnostics;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

/// <summary>One checker: fixed facts and fingerprint, a monitor, and the status its last round made.</summary>
public sealed class Checker(WindowsFacts facts, Layer2Monitor monitor, string? hwid, string version, Func<DateTimeOffset>? now = null)
{
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    private volatile StatusMessage? _current;

    /// <summary>What the pipe answers with; null until the first round.</summary>
    public StatusMessage? Current => _current;

    /// <summary>One round: the system lock's findings, "outdated" for a too old Windows, then the monitor's.</summary>
    public StatusMessage Round()
    {
        var findings = new List<Finding>(SystemLock.Check(facts));
        if (SystemLock.TooOld(facts)) findings.Add(new Finding("outdated", CheckResult.Bad));
        findings.AddRange(monitor.Tick());
        return _current = new StatusMessage(version, findings, hwid, _now());
    }

    /// <summary>
    /// Runs the checker until the launcher with this pid and start time ends. Returns 0 then, and 1
    /// when that launcher is not running at the start. <paramref name="loadSignatures"/> gives the
    /// saved, verified signature list or null; it is asked again whenever the saved list changes.
    /// </summary>
    public static int Run(int launcherPid, DateTime launcherStartUtc, Func<IReadOnlyList<CheatSignature>?> loadSignatures)
    {
        using var launcher = Launcher(launcherPid, launcherStartUtc);
        if (launcher is null) return 1;
        using var stop = new CancellationTokenSource();
        launcher.EnableRaisingEvents = true;
        launcher.Exited += (_, _) => stop.Cancel();
        if (launcher.HasExited) return 0;

        CheckerLog.Write($"checker started for launcher {launcherPid}");
        var savedAt = DateTime.MinValue;
        var ownPids = new HashSet<int> { Environment.ProcessId, launcherPid };
        var facts = WindowsFactsReader.Read();
        using var host = new Layer2Host(ownPids, closeThings: true);
        var checker = new Checker(facts, host.Monitor, MachineId.Digest(), Version);
        var serving = StatusPipe.ServeAsync(() => checker.Current, stop.Token);
        using var timer = new PeriodicTimer(Layer2Monitor.Every);
        try
        {
            do
            {
                // The launcher saves a list only when it is newer, so a changed folder means a newer list.
                var stamp = Directory.GetLastWriteTimeUtc(SignatureFolder);
                if (stamp != savedAt && loadSignatures() is { } names) CheatSignatures.SetExtra(names);
                savedAt = stamp;
                checker.Round();
            }
            while (timer.WaitForNextTickAsync(stop.Token).AsTask().GetAwaiter().GetResult());
        }
        catch (OperationCanceledException)
        {
        }
        Task.WhenAny(serving, Task.Delay(TimeSpan.FromSeconds(2))).Wait();
        CheckerLog.Write("checker stopped: the launcher ended");
        return 0;
    }

    /// <summary>The folder the launcher's SignatureStore saves the list in.</summary>
    private static string SignatureFolder => Path.Combine(CheckerLog.Root, "signatures");

    private static string Version => typeof(Checker).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The launcher process, when that pid is alive and started at that time (within a second).</summary>
    private static Process? Launcher(int pid, DateTime startUtc)
    {
        Process? process = null;
        try
        {
            process = Process.GetProcessById(pid);
            if ((process.StartTime.ToUniversalTime() - startUtc).Duration() < TimeSpan.FromSeconds(1)) return process;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
        }
        process?.Dispose();
        return null;
    }
}
