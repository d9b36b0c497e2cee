/*
 * The launcher's anti-cheat side: AntiCheatClient turning the checker's status and the server's
 * reasons into verdicts, wire state and heartbeat reasons, and AntiCheatHost starting the checker
 * (here a harmless stand-in: /bin/true or a script that sleeps), restarting no sooner than its
 * gap and killing it on dispose.
 */
using Selsatro.AntiCheat;
using Selsatro.Launcher;
using CheckResult = Selsatro.AntiCheat.CheckResult;

namespace Selsatro.Tests.Core;

/// <summary>
/// Joins the "AppPaths" collection because TempRoot points AppPaths at a fresh temp folder for each
/// test, so this class must not run at the same time as other classes that do the same.
/// </summary>
[Collection("AppPaths")]
public sealed class AntiCheatClientTests : TempRoot
{
    /// <summary>
    /// Builds a checker status with version "1.4.0", one Finding for each (reason, result) pair,
    /// null in the third field and the Unix epoch as its time; called with no pairs, it gives an
    /// empty findings list.
    /// </summary>
    private static StatusMessage Status(params (string Reason, CheckResult Result)[] findings) =>
        new("1.4.0", findings.Select(f => new Finding(f.Reason, f.Result)).ToList(), null, DateTimeOffset.UnixEpoch);

    [Fact]
    public void Checker_status_and_server_reasons_become_verdicts_per_server_kind()
    {
        // The delegate returns true here; the next test passes false and gets the "not_installed"
        // wire state.
        var client = new AntiCheatClient(() => true);
        var changes = 0;
        client.Changed += (_, _) => changes++;
        // Before any status arrives, the wire reads "starting" and every verdict is Checking.
        Assert.Equal(("starting", VerdictState.Checking), (client.Wire, client.For(ServerKind.Mix).State));

        // The same status is taken twice, and the assertion below expects Changed to fire only
        // once, so an unchanged status raises no event.
        client.Take(Status(("hvci_off", CheckResult.Bad), ("cheat_tool_open", CheckResult.Ok)));
        client.Take(Status(("hvci_off", CheckResult.Bad), ("cheat_tool_open", CheckResult.Ok)));

        Assert.Equal(1, changes);
        // One Bad finding blocks Mix and sets the wire to "ready"; the Ok finding appears in
        // neither Advice nor Reasons.
        Assert.Equal(("ready", VerdictState.Blocked), (client.Wire, client.For(ServerKind.Mix).State));
        Assert.Equal(["hvci_off"], client.For(ServerKind.Public).Advice);
        Assert.Equal(["hvci_off"], client.Reasons);

        // The server's list repeats hwid_banned and also names cheat_tool_open, yet the expected
        // Public reasons hold hwid_banned once and nothing else; the second, equal list adds no
        // Changed event, which is why the count goes only from 1 to 2.
        client.ApplyServer(["hwid_banned", "cheat_tool_open", "hwid_banned"]);
        client.ApplyServer(["hwid_banned"]);

        Assert.Equal(2, changes);
        Assert.Equal("blocked", client.Wire);
        Assert.Equal(["hwid_banned"], client.For(ServerKind.Public).Reasons);
        Assert.Equal(["hvci_off"], client.Reasons);   // the server's own reason is not sent back
    }

    [Fact]
    public void A_checker_not_installed_is_untrusted_everywhere()
    {
        // Even an empty status, with no Bad findings, gives Untrusted when the delegate reports
        // false.
        var client = new AntiCheatClient(() => false);
        client.Take(Status());

        Assert.Equal(("not_installed", VerdictState.Untrusted), (client.Wire, client.For(ServerKind.Public).State));
        Assert.Empty(client.Reasons);
    }

    [Fact]
    public void Host_starts_the_checker_with_the_launchers_pid_and_kills_it_on_dispose()
    {
        var script = Path.Combine(Root, "checker.sh");
        var pidFile = Path.Combine(Root, "pid");
        // The script writes its own pid to a .tmp name and then renames it, so the test never
        // reads a half-written file; exec replaces the shell with sleep, so that pid is the one
        // left running for Dispose to kill.
        File.WriteAllText(script, "#!/bin/sh\necho $$ > \"$1.tmp\"; mv \"$1.tmp\" \"$1\"; exec sleep 30\n");
        // Without the execute bit the script could not be started on Unix.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        (int Pid, DateTime Start) launcher = default;
        // The arguments callback records the pid and start time it is given and returns the pid
        // file path, which the script sees as $1.
        var host = new AntiCheatHost(script, arguments: (pid, start) => { launcher = (pid, start); return [pidFile]; });

        Assert.True(host.EnsureRunning());
        // A second call while the checker is still running also reports true.
        Assert.True(host.EnsureRunning());
        // Waits up to 5 s for the script's rename to land.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(pidFile), 5000));
        var checker = int.Parse(File.ReadAllText(pidFile));
        Assert.True(Alive(checker));
        host.Dispose();

        // The callback received this process's own pid and a start time of kind Utc.
        Assert.Equal(Environment.ProcessId, launcher.Pid);
        Assert.Equal(DateTimeKind.Utc, launcher.Start.Kind);
        Assert.False(host.Running);
        Assert.False(Alive(checker));
    }

    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no process has that id, and that case
    /// counts as dead.
    /// </summary>
    private static bool Alive(int pid)
    {
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException) { return false; }
    }

    [Fact]
    public void Host_restarts_a_dead_checker_no_sooner_than_the_gap()
    {
        var now = DateTimeOffset.UnixEpoch;
        // The clock delegate reads the captured variable, so the test moves time just by changing
        // now; /bin/true exits at once.
        using var host = new AntiCheatHost("/bin/true", () => now, (_, _) => []);

        Assert.True(host.EnsureRunning());
        // Waits until the host sees the process as exited before it tries a restart.
        Assert.True(SpinWait.SpinUntil(() => !host.Running, 5000));
        // Time now stands 1 s short of RestartGap after the first start, so the restart is
        // refused; one second later, at exactly the gap, it is allowed.
        now += AntiCheatHost.RestartGap - TimeSpan.FromSeconds(1);
        Assert.False(host.EnsureRunning());
        now += TimeSpan.FromSeconds(1);
        Assert.True(host.EnsureRunning());
        // A path with no file behind it cannot be started, so the host reports false.
        Assert.False(new AntiCheatHost(Path.Combine(Root, "missing")).EnsureRunning());
    }
}
