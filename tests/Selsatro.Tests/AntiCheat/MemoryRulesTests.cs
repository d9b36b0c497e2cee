/*
 * These tests cover the rule functions behind the memory, thread, loader and run-history checks.
 * They feed them hand-built inputs rather than live processes: region lists, module ranges, loader
 * candidates, access masks and synthetic UserAssist records. Persistence is checked across
 * successive Observe calls, since its result depends on earlier rounds.
 */
using System.Buffers.Binary;
using Selsatro.AntiCheat.Layer2;
using static Selsatro.AntiCheat.Layer2.SignatureState;

namespace Selsatro.Tests.AntiCheat;

/// <summary>Rules over memory maps, threads, loaders, recorded runs and repeated sightings.</summary>
public class MemoryRulesTests
{
    const uint Commit = 0x1000, Reserve = 0x2000, Private = 0x20000, Image = 0x1000000;

    [Fact]
    public void MapWalk_counts_libraries_the_module_list_hides_and_executable_private_memory()
    {
        // The 0x60000 region is only reserved, so it should not count, and 0x50000 is not
        // executable.
        MapRegion[] regions =
        [
            new(0x10000, 0x10000, 0x1000, Commit, 0x20, Image),
            new(0x11000, 0x10000, 0x1000, Commit, 0x02, Image),   // same library, listed
            new(0x20000, 0x20000, 0x3000, Commit, 0x20, Image),   // not in the module list
            new(0x30000, 0x30000, 0x2000, Commit, 0x20, Private),
            new(0x40000, 0x40000, 0x4000, Commit, 0x40, Private),
            new(0x50000, 0x50000, 0x8000, Commit, 0x04, Private),
            new(0x60000, 0x60000, 0x8000, Reserve, 0x40, Private),
        ];

        var report = GameMapRules.Summarize(regions, [new ModuleRange(0x10000, 0x5000)]);

        // Trace: the module list covers 0x10000 to 0x15000, so of the two image bases only 0x20000
        // is hidden, with 0x3000 bytes. The two executable private regions add 0x2000 and 0x4000
        // to give 0x6000, and the remaining two values are 0x4000.
        Assert.Equal(new GameMapReport(2, 1, 0x3000, 2, 0x6000, 0x4000, 0x4000), report);
    }

    [Theory]
    [InlineData(0, 0, 0, false)]
    [InlineData(1, 0, 0, true)]
    [InlineData(0, 32 * 4096, 0, true)]
    [InlineData(0, 32 * 4096 - 1, 9, false)]
    [InlineData(0, 0, 10, true)]
    public void MapWalk_Changed_ignores_small_jitter(int hidden, long bytes, int regions, bool changed)
    {
        // The cases show the thresholds: any hidden image counts as a change, and so does a drop
        // of 32 pages of executable private bytes or 10 new regions, but one byte under 32 pages
        // together with 9 regions does not.
        var before = new GameMapReport(5, 0, 0, 20, 1_000_000, 0, 0);
        var now = before with
        {
            HiddenImages = hidden, PrivateExecBytes = before.PrivateExecBytes - bytes,
            PrivateExecRegions = before.PrivateExecRegions + regions,
        };

        Assert.Equal(changed, GameMapRules.Changed(before, now));
        // With no earlier report, any report counts as a change.
        Assert.True(GameMapRules.Changed(null, now));
    }

    [Theory]
    [InlineData(0x20u, true, false)]
    [InlineData(0x40u, true, true)]
    [InlineData(0x140u, true, true)]     // the guard bit does not hide the kind
    [InlineData(0x04u, false, false)]
    public void MapWalk_page_protections(uint protect, bool executable, bool writable)
    {
        // Going by the data, 0x20 is executable only, 0x40 is executable and writable, 0x140 reads
        // the same as 0x40, and 0x04 is neither. Image memory never counts as executable-writable
        // private memory, whatever its protection.
        Assert.Equal(executable, GameMapRules.IsExecutable(protect));
        Assert.Equal(writable, GameMapRules.IsWritableToo(protect));
        Assert.Equal(writable, LoaderMemoryRules.IsExecWritablePrivate(Commit, Private, protect));
        Assert.False(LoaderMemoryRules.IsExecWritablePrivate(Commit, Image, protect));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("signed", false)]
    [InlineData("trusted place", false)]
    [InlineData("no window", false)]
    [InlineData("jit", false)]
    [InlineData("small", false)]
    public void LoaderMemory_flags_an_untrusted_windowed_process_with_much_rwx_memory(string change, bool expected)
    {
        // The baseline is suspicious: unsigned, outside the trusted folders, with a window, no JIT
        // and exactly MinBytes. Each single change clears it, so MinBytes is inclusive and
        // MinBytes - 1 is not enough.
        var c = new LoaderCandidate("E:/loader/l.exe", Unsigned, true, LoaderMemoryRules.MinBytes, false);
        c = change switch
        {
            "signed" => c with { Signer = Valid },
            "trusted place" => c with { Path = "C:/Program Files/l.exe" },
            "no window" => c with { HasWindow = false },
            "jit" => c with { RunsJitCode = true },
            "small" => c with { ExecWritableBytes = LoaderMemoryRules.MinBytes - 1 },
            _ => c,
        };

        Assert.Equal(expected, LoaderMemoryRules.Suspicious(c, ["C:/Windows", "C:/Program Files"]));
    }

    [Theory]
    [InlineData("C:/app/CoreCLR.dll", true)]
    [InlineData("python311.dll", true)]
    [InlineData("C:/app/user32.dll", false)]
    public void LoaderMemory_RunsJitCode_by_name_or_prefix(string module, bool expected) =>
        Assert.Equal(expected, LoaderMemoryRules.RunsJitCode(["kernel32.dll", module]));

    [Theory]
    [InlineData(0x1000ul, 0x1000ul, 0x1FFFul, true)]
    [InlineData(0x1000ul, 0x1000ul, 0x2000ul, false)]
    [InlineData(0x1000ul, 0x1000ul, 0xFFFul, false)]
    [InlineData(ulong.MaxValue - 0x10, 0x100ul, ulong.MaxValue, true)]   // no wrap at the top
    public void ModuleRange_Contains(ulong start, ulong size, ulong address, bool expected) =>
        Assert.Equal(expected, new ModuleRange(start, size).Contains(address));

    [Theory]
    [InlineData(0ul, false)]
    [InlineData(0x1800ul, false)]
    [InlineData(0x9000ul, true)]
    public void Threads_unbacked_start_outside_every_module(ulong start, bool expected) =>
        Assert.Equal(expected, ThreadRules.Unbacked(start, [new ModuleRange(0x1000, 0x1000)]));

    [Theory]
    [InlineData(0x0001u, "E:/x.exe", false)]
    [InlineData(0x0002u, "E:/x.exe", true)]
    [InlineData(0x0010u, "E:/x.exe", true)]
    [InlineData(0x0020u, "C:/Windows/System32/csrss.exe", false)]
    public void Threads_a_manipulating_handle_held_by_an_untrusted_process(uint access, string path, bool expected)
    {
        // The holder is unsigned and is not among our own pids. Mask 0x0001 is never flagged,
        // while 0x0002 and 0x0010 are. The csrss path under the Windows folder is cleared by its
        // place alone.
        var holder = new Holder(2000, path, Unsigned);
        var own = new HashSet<int>();

        Assert.Equal(expected, ThreadRules.SuspiciousHolder(access, holder, own, "C:/Windows", []));
        // Without a known Windows folder nothing is vouched for by place.
        Assert.Equal(access != 1, ThreadRules.SuspiciousHolder(access, holder, own, null, []));
    }

    [Fact]
    public void Persistence_confirms_facts_seen_in_consecutive_rounds_only()
    {
        // With this threshold a fact confirms on its second round in a row: 1 confirms in round
        // two and is reported once despite the duplicate, 3 confirms in round three, and after the
        // empty round 3 starts over.
        var seen = new Persistence<int>(ThreadRules.ConfirmRounds);

        Assert.Empty(seen.Observe([1, 2]));
        Assert.Equal(new[] { 1 }, seen.Observe([1, 1, 3]));
        Assert.Equal(new[] { 3 }, seen.Observe([3]));
        Assert.Empty(seen.Observe([]));
        Assert.Empty(seen.Observe([3]));
    }

    static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>A UserAssist record with its last run at <paramref name="run"/> (a UTC file time, so any time zone reads the same instant).</summary>
    static byte[] Record(DateTimeOffset run, int length = 72)
    {
        var data = new byte[length];
        // The run time sits at byte 60 as a little-endian file time; records shorter than 68 bytes
        // are left without one.
        if (length >= 68) BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(60), run.ToFileTime());
        return data;
    }

    [Fact]
    public void RecentRuns_read_the_last_run_time_or_nothing()
    {
        Assert.Equal(Now, RecentRunRules.LastRun(Record(Now)));
        Assert.Null(RecentRunRules.LastRun(Record(Now, 67)));
        // A zero time and a value past DateTimeOffset's range both read as no run.
        Assert.Null(RecentRunRules.LastRun(new byte[72]));
        var huge = new byte[72];
        BinaryPrimitives.WriteInt64LittleEndian(huge.AsSpan(60), long.MaxValue);
        Assert.Null(RecentRunRules.LastRun(huge));
    }

    [Theory]
    [InlineData(@"P:\Gbbyf\Purng Ratvar.rkr", -10, true)]
    [InlineData(@"P:\Gbbyf\abgrcnq.rkr", -10, false)]      // not a cheat
    [InlineData(@"P:\Gbbyf\Purng Ratvar.rkr", -91, false)]  // too long ago
    [InlineData(@"P:\Gbbyf\Purng Ratvar.rkr", 6, false)]    // too far ahead of the clock
    [InlineData(@"P:\Gbbyf\Purng Ratvar.rkr", 5, true)]
    [InlineData(@"P:\Gbbyf\Purng Ratvar", -10, false)]      // not an .exe
    public void RecentRuns_a_known_cheat_run_within_the_window(string stored, int minutes, bool expected) =>
        Assert.Equal(expected, RecentRunRules.IsRecentCheat(RecentRunRules.Rot13(stored), Record(Now.AddMinutes(minutes)), Now));

    [Theory]
    [InlineData(" C:/Tools/Run.EXE ", "Run.EXE")]
    [InlineData("{6D809377-6AF0-444B-8957-A3773F02200E}\\x.exe", "x.exe")]
    [InlineData(@"C:\x\.exe", null)]
    [InlineData(@"C:\x\notes.txt", null)]
    public void RecentRuns_ExeName(string decoded, string? expected) =>
        Assert.Equal(expected, RecentRunRules.ExeName(decoded));
}
