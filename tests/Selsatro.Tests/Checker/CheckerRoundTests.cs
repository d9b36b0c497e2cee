/*
 * Checks one Checker round, which joins the SystemLock findings, an outdated finding when Windows
 * is too old and the Layer2 monitor's results into a StatusMessage stored as Current. The second
 * test expects Run to return 1 without calling its factory when the launcher pid is not running,
 * or belongs to a process started at a different time.
 */
using System.Diagnostics;
using Selsatro.AntiCheat;
using Selsatro.AntiCheat.Layer2;
using Selsatro.AntiCheat.Service.Windows;

namespace Selsatro.Tests.Checker;

public class CheckerRoundTests
{
    /// <summary>
    /// A scanner that returns the same detections on every scan and does not need the game.
    /// </summary>
    private sealed class Sees(params Detection[] detections) : ILayer2Scanner
    {
        public string Name => "fake";
        public bool NeedsGame => false;
        public IReadOnlyList<Detection> Scan(ScanContext context) => detections;
    }

    [Theory]
    [InlineData("10.0.18363", true)]
    [InlineData("10.0.22631", false)]
    public void A_round_serves_the_lock_the_windows_age_and_the_monitor(string windows, bool outdated)
    {
        var at = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var facts = new WindowsFacts
        {
            SecureBoot = true, Hvci = false, Iommu = true, TestSigning = false, KernelDebugger = false,
            VirtualMachine = false, GameFilesTampered = false, WindowsVersion = Version.Parse(windows),
        };
        var monitor = new Layer2Monitor([new Sees(new Detection("cheat_tool_open", [1234]))], new NoCloser(), () => null, () => at);
        var checker = new Selsatro.AntiCheat.Service.Windows.Checker(facts, monitor, "hwid", "1.2.3", () => at);
        Assert.Null(checker.Current);

        var status = checker.Round();

        Assert.Same(status, checker.Current);
        Assert.Equal(("1.2.3", "hwid", at), (status.Version, status.Hwid, status.At));
        // Bad findings appear in this order: lock findings first, then outdated, then Layer2 ones.
        List<string> bad = outdated ? ["hvci_off", "outdated", "cheat_tool_open"] : ["hvci_off", "cheat_tool_open"];
        Assert.Equal(bad, status.Findings.Where(f => f.Bad).Select(f => f.Reason));
        // Seven lock findings, one more when outdated, plus one per Policy.Layer2 reason, so each
        // Layer2 reason is reported whether it fired or not.
        Assert.Equal(7 + (outdated ? 1 : 0) + Policy.Layer2.Count, status.Findings.Count);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void The_checker_does_not_start_for_a_launcher_that_is_not_running(bool pidReused)
    {
        using var self = Process.GetCurrentProcess();
        // int.MaxValue matches no running process; the own pid does, but its given start time is
        // five minutes early. The factory throws, so reaching it would fail the test.
        var pid = pidReused ? self.Id : int.MaxValue;
        var started = self.StartTime.ToUniversalTime().AddMinutes(-5);
        Assert.Equal(1, Selsatro.AntiCheat.Service.Windows.Checker.Run(pid, started, () => throw new InvalidOperationException()));
    }
}
