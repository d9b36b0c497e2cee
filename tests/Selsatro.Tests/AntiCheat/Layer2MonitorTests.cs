/*
 * Layer2Monitor is driven here by fake scanners, a fake closer that records pids, and a clock and
 * game pid kept in fields. The monitor reads the clock and game pid through delegates, so each
 * test changes them between Tick calls and then checks three things: the findings each tick
 * returns, the pids it asked to close, and the notes it wrote. The first test also checks that a
 * tick reports one finding for each Policy.Layer2 entry.
 */
using System.ComponentModel;
using Selsatro.AntiCheat;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.Tests.AntiCheat;

public class Layer2MonitorTests
{
    /// <summary>
    /// Scan returns whatever the delegate builds from the context and counts the call, so tests can
    /// tell which ticks actually ran a scanner; Blind is settable so a scanner can pose as one that
    /// could not see.
    /// </summary>
    sealed class FakeScanner(string name, Func<ScanContext, IReadOnlyList<Detection>> scan) : ILayer2Scanner, IBlindAware
    {
        public string Name => name;
        public bool NeedsGame { get; init; }
        public TimeSpan MinGap { get; init; }
        public bool Blind { get; set; }
        public int Scans { get; private set; }
        public IReadOnlyList<Detection> Scan(ScanContext context) { Scans++; return scan(context); }
    }

    sealed class FakeCloser : IProcessCloser
    {
        public List<int> Closed { get; } = [];
        /// <summary>
        /// Always reports success and keeps duplicates in call order, so a pid closed on two ticks
        /// appears twice in Closed.
        /// </summary>
        public bool TryClose(int pid) { Closed.Add(pid); return true; }
    }

    /// <summary>
    /// Monitor passes lambdas over these fields, so a change made after building the monitor is
    /// seen by the next Tick.
    /// </summary>
    DateTimeOffset _now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    int? _game = 100;
    readonly FakeCloser _closer = new();
    readonly List<string> _notes = [];

    Layer2Monitor Monitor(params ILayer2Scanner[] scanners) =>
        new(scanners, _closer, () => _game, () => _now, onNote: _notes.Add);

    static Detection[] Saw(string reason, params int[] pids) => [new(reason, pids)];

    static CheckResult ResultOf(IReadOnlyList<Finding> findings, string reason) =>
        findings.Single(f => f.Reason == reason).Result;

    [Fact]
    public void A_sighting_is_held_for_40_seconds_then_dropped()
    {
        var seen = true;
        var monitor = Monitor(new FakeScanner("processes", _ => seen ? Saw("cheat_tool_open") : []));

        // The sighting is made at t=0; at t=39 s the result is still Bad, and at t=40 s it is Ok
        // again.
        var first = monitor.Tick();
        seen = false;
        _now += TimeSpan.FromSeconds(39);
        var held = monitor.Tick();
        _now += TimeSpan.FromSeconds(1);
        var dropped = monitor.Tick();

        Assert.Equal(Policy.Layer2.Count, first.Count);
        Assert.Equal(CheckResult.Bad, ResultOf(first, "cheat_tool_open"));
        Assert.Equal(CheckResult.Bad, ResultOf(held, "cheat_tool_open"));
        Assert.Equal(CheckResult.Ok, ResultOf(dropped, "cheat_tool_open"));
        // Three ticks give a single note, so the note is expected once per sighting, not once per
        // tick that holds it.
        Assert.Equal(new[] { "rule T101 cheat_tool_open tier 1: blocks" }, _notes);
    }

    [Fact]
    public void Ten_failures_in_a_row_add_check_failed_but_refused_reads_do_not_count()
    {
        var failures = new List<string>();
        Exception error = new InvalidOperationException("broken");
        var monitor = new Layer2Monitor([new FakeScanner("drivers", _ => throw error)], _closer,
            () => _game, () => _now, onFailure: (area, _) => failures.Add(area));

        // Nine throwing ticks give no check_failed, and the tenth adds it as Unknown.
        for (var i = 0; i < 9; i++) Assert.DoesNotContain(monitor.Tick(), f => f.Reason == "check_failed");
        Assert.Equal(CheckResult.Unknown, ResultOf(monitor.Tick(), "check_failed"));

        // A Win32Exception with code 5 is the refused case in the test name: it still reaches
        // onFailure, making 11 calls over 11 ticks, but it does not keep check_failed in the
        // findings.
        error = new Win32Exception(5);
        Assert.DoesNotContain(monitor.Tick(), f => f.Reason == "check_failed");
        Assert.Equal(11, failures.Count);
    }

    [Fact]
    public void Five_blind_rounds_with_a_game_add_check_failed()
    {
        var monitor = Monitor(new FakeScanner("modules", _ => []) { Blind = true });

        // Four blind ticks pass quietly and the fifth adds check_failed; once the game pid is
        // null, a blind tick does not.
        for (var i = 0; i < 4; i++) Assert.DoesNotContain(monitor.Tick(), f => f.Reason == "check_failed");
        Assert.Contains(monitor.Tick(), f => f.Reason == "check_failed");
        _game = null;
        Assert.DoesNotContain(monitor.Tick(), f => f.Reason == "check_failed");
    }

    [Fact]
    public void Direct_offenders_are_closed_every_round_heuristic_ones_only_when_correlated()
    {
        var overlay = false;
        var monitor = Monitor(
            new FakeScanner("processes", _ => Saw("cheat_tool_open", 501)),
            new FakeScanner("input", _ => Saw("synthetic_input", 601)),
            new FakeScanner("overlays", _ => overlay ? Saw("suspicious_overlay", 701) : []),
            new FakeScanner("other", _ => Saw("not_a_layer2_reason", 801)));

        // On the first tick only 501 is closed: synthetic_input alone does not close 601, and the
        // unknown reason never closes 801.
        monitor.Tick();
        Assert.Equal(new[] { 501 }, _closer.Closed);

        overlay = true;
        // Once the overlay shows too, the two heuristic findings correlate, so 601 and 701 are
        // closed and 501 is closed again, giving four closes in all.
        monitor.Tick();
        Assert.Equal(new[] { 501, 501, 601, 701 }, _closer.Closed.Order());
        Assert.Equal(4, monitor.Closed);
        Assert.Contains("rule C500 H201+H202: two tied findings together, blocks", _notes);
    }

    [Fact]
    public void Game_bound_scanners_wait_for_the_game_and_every_scanner_for_its_gap()
    {
        // GamePid! relies on NeedsGame keeping this scanner from running while no game pid is set.
        var threads = new FakeScanner("threads", c => Saw("unbacked_thread_start", c.GamePid!.Value)) { NeedsGame = true };
        var drivers = new FakeScanner("drivers", _ => []) { MinGap = TimeSpan.FromSeconds(5) };
        var monitor = Monitor(threads, drivers);

        Assert.Equal(CheckResult.Bad, ResultOf(monitor.Tick(), "unbacked_thread_start"));
        _game = null;
        // At t=4 s the 5 s gap keeps drivers idle; at t=5 s it runs a second time, while threads
        // has run only the once.
        _now += TimeSpan.FromSeconds(4);
        var noGame = monitor.Tick();
        _now += TimeSpan.FromSeconds(1);
        monitor.Tick();

        // Without the game a game-tied sighting is dropped at once, not held.
        Assert.Equal(CheckResult.Ok, ResultOf(noGame, "unbacked_thread_start"));
        Assert.Equal(1, threads.Scans);
        Assert.Equal(2, drivers.Scans);
    }
}
