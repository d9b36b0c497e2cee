/*
 * Feeds each Layer2 scanner fake sources and checks the detections Scan returns. Some scanners
 * keep state between scans: the thread and memory scanners report only what they see on two scans
 * in a row. The game map scanner remembers its last reading and game to decide when to log.
 * ScanContext carries the game pid, 42 for Game and null for NoGame.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using Selsatro.AntiCheat.Layer2;
using Selsatro.AntiCheat.Service.Windows;

namespace Selsatro.Tests.Checker;

/// <summary>The scanners judging what their injected sources return (the sources themselves are Windows-only).</summary>
public class ScannerTests
{
    private static readonly ScanContext Game = new(42), NoGame = new(null);

    [Fact]
    public void Threads_report_an_unbacked_start_seen_twice_and_go_blind_when_refused()
    {
        Exception? refusal = null;
        // The start at 0x9000 lies beyond the module range, so only that thread can be unbacked; a
        // null start gives nothing to judge.
        var scanner = new ThreadModuleScanner(
            _ => refusal is null ? [(1u, 0x9000UL), (2u, 0x1100UL), (3u, null)] : throw refusal,
            _ => [new ModuleRange(0x1000, 0x1000)]);

        // A first sighting is only remembered, and the same start on the second scan is reported.
        Assert.Empty(scanner.Scan(Game));
        Assert.Equal("unbacked_thread_start", Assert.Single(scanner.Scan(Game)).Reason);

        // A refused read returns nothing, sets Blind and clears the history, so the next
        // successful scan starts the count again.
        refusal = new Win32Exception(5);
        Assert.Empty(scanner.Scan(Game));
        Assert.True(scanner.Blind);

        refusal = null;
        Assert.Empty(scanner.Scan(Game));   // the failure cleared the history: seen once again
        Assert.False(scanner.Blind);
    }

    private sealed class Drivers(IReadOnlyList<string>? loaded, string[] running, bool device, string[] filters) : IDriverSource
    {
        public IReadOnlyList<string>? LoadedFiles() => loaded;
        public IReadOnlyList<string> RunningRegistered(IReadOnlyList<string> files) => running.Where(files.Contains).ToList();
        public bool MacroDeviceExists() => device;
        public IReadOnlyList<string> InputFilters() => filters;
    }

    /// <summary>
    /// Each source triggers on its own: a loaded or running vulnerable driver, the macro device, a
    /// macro driver file, or a whole-name mouse filter. A null loaded list still lets the running
    /// check work, and an ordinary driver with kbdclass yields nothing.
    /// </summary>
    [Theory]
    [InlineData("gdrv.sys", "", false, "", "vulnerable_driver_loaded")]
    [InlineData(null, "capcom.sys", false, "", "vulnerable_driver_loaded")]
    [InlineData(null, "", true, "", "macro_mouse_driver")]
    [InlineData("interception.sys", "", false, "", "macro_mouse_driver")]
    [InlineData("", "", false, "kbdclass,mouse", "macro_mouse_driver")]
    [InlineData("nvlddmkm.sys", "", false, "kbdclass", "")]
    public void Drivers_are_judged_from_what_the_source_reports(string? loaded, string running, bool device, string filters, string expected)
    {
        static string[] Split(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var scanner = new DriverScanner(new Drivers(loaded is null ? null : Split(loaded), Split(running), device, Split(filters)));
        Assert.Equal(Split(expected), scanner.Scan(NoGame).Select(d => d.Reason));
    }

    [Theory]
    [InlineData(30, true)]
    [InlineData(120, false)]
    public void Recent_runs_flag_a_cheat_started_within_the_window(int minutesAgo, bool flagged)
    {
        var now = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
        // Only a file time at offset 60 of a 72-byte record is written; 30 minutes ago lies within
        // the window and 120 does not.
        var data = new byte[72];
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(60), now.AddMinutes(-minutesAgo).ToFileTime());
        // Both paths carry the same record, so only the tool's name can make the difference.
        var scanner = new RecentRunScanner(() => [(@"C:\Tools\cheatengine-x86_64.exe", data), (@"C:\Windows\notepad.exe", data)], () => now);
        Assert.Equal(flagged, scanner.Scan(NoGame).Any(d => d.Reason == "cheat_tool_recent"));
    }

    [Fact]
    public void The_game_map_is_logged_on_a_change_or_a_new_game_and_never_reported()
    {
        // The first reading is logged as new, and null is skipped without resetting the memory, so
        // the equal reading after it is not logged. The changed reading is logged, and the same
        // reading is logged again for the new game pid 43.
        static GameMapReport Map(int hidden) => new(10, hidden, hidden * 4096L, 1, 4096, 4096, 0);
        var readings = new Queue<GameMapReport?>([Map(0), null, Map(0), Map(2), Map(2)]);
        var notes = new List<string>();
        var scanner = new GameMapScanner(_ => readings.Dequeue(), notes.Add);

        foreach (var game in new[] { Game, Game, Game, Game, new ScanContext(43) })
            Assert.Empty(scanner.Scan(game));

        Assert.Equal([Map(0).Describe(), Map(2).Describe(), Map(2).Describe()], notes);
    }

    [Fact]
    public void A_loader_seen_twice_is_reported_with_its_pid()
    {
        // 7 is ours, 42 the game; 100 is the loader; 101 is trusted-signed, 102 in a trusted folder,
        // 103 holds too little such memory and 104 runs a JIT.
        var scanner = new MemoryIntegrityScanner(new HashSet<int> { 7 },
            signer: path => path.EndsWith("signed.exe") ? SignatureState.Trusted : SignatureState.Unsigned,
            windowedPids: () => [7, 42, 100, 101, 102, 103, 104],
            pathOf: pid => pid switch { 101 => "C:/Tools/signed.exe", 102 => "C:/Program Files/App/app.exe", _ => $"C:/Tools/{pid}.exe" },
            execWritableBytes: pid => pid == 103 ? 4096 : 1 << 20,
            modulesOf: pid => pid == 104 ? ["python311.dll"] : ["kernel32.dll"],
            trustedDirs: () => ["C:/Program Files"]);

        // Scanning with Game lets the scanner leave out pid 42; the first call only records
        // candidates, and the second reports pid 100 alone.
        Assert.Empty(scanner.Scan(Game));
        var found = Assert.Single(scanner.Scan(Game));
        Assert.Equal("unbacked_loader_memory", found.Reason);
        Assert.Equal([100], found.Offenders);
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void Self_protection_reports_a_debugged_own_process_only_when_enabled(bool enabled, bool debugged, bool reported)
    {
        // Pid 500 is in the own set and debugged, but with enabled false nothing is reported.
        var scanner = new SelfProtectionScanner(new HashSet<int> { 500 }, pid => debugged && pid == 500, enabled);
        Assert.Equal(reported, scanner.Scan(NoGame).Any(d => d.Reason == "checker_debugged"));
    }

    /// <summary>
    /// Case and slash style do not matter, but the executable must sit under game/bin/win64.
    /// </summary>
    [Theory]
    [InlineData(@"D:\SteamLibrary\steamapps\common\Counter-Strike Global Offensive\game\bin\win64\cs2.exe", true)]
    [InlineData("/games/cs2/game/bin/win64/CS2.EXE", true)]
    [InlineData(@"C:\Users\me\Downloads\cs2.exe", false)]
    [InlineData(null, false)]
    public void The_game_is_the_cs2_under_game_bin_win64(string? path, bool expected) =>
        Assert.Equal(expected, GameLocator.IsGameInstallPath(path));

    /// <summary>
    /// The switch must be a whole token matched without case after any whitespace, so
    /// -dedicatedserver does not count.
    /// </summary>
    [Theory]
    [InlineData("cs2.exe -dedicated +map de_dust2", true)]
    [InlineData("cs2.exe\t-DEDICATED", true)]
    [InlineData("cs2.exe -dedicatedserver -steam", false)]
    [InlineData(null, false)]
    public void A_dedicated_server_is_told_by_the_exact_switch(string? commandLine, bool expected) =>
        Assert.Equal(expected, GameLocator.IsServerCommandLine(commandLine));

    [Theory]
    [InlineData("CN=Valve Corp., O=Valve Corp., L=Bellevue", false)]
    [InlineData("CN=Someone Else", true)]
    public void A_core_game_file_signed_otherwise_is_tampered_unless_Valve_signed_it(string subject, bool tampered)
    {
        // A real temporary folder is needed because InstallsTampered reads the install; every file
        // reports Otherwise, so the subject decides the result.
        var install = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // One folder name on Linux, the real nested folders on Windows.
            var bin = Path.Combine(install, "game\\bin\\win64");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "client.dll"), "");
            Assert.Equal(tampered, GameFiles.InstallsTampered([install], _ => SignatureState.Otherwise, _ => subject));
        }
        finally
        {
            Directory.Delete(install, true);
        }
    }
}
