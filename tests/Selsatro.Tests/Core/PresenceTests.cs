/*
 * The heartbeat through PresenceService and a real AntiCheatClient: what goes out, and how the
 * reply's versions, server time and server-only anti-cheat reasons reach their users. Under
 * AppPaths because the anti-cheat client logs.
 */
using Selsatro.AntiCheat;
using Selsatro.Launcher;
using Selsatro.Launcher.Api;
using CheckResult = Selsatro.AntiCheat.CheckResult;
using ServerKind = Selsatro.AntiCheat.ServerKind;

namespace Selsatro.Tests.Core;

/// <summary>
/// Sharing the AppPaths collection makes xunit run these tests one after another with the other
/// tests that write under it.
/// </summary>
[Collection("AppPaths")]
public sealed class PresenceTests : TempRoot
{
    [Fact]
    public async Task Heartbeat_ReplyBlocksOldVersions_WakesUpdates_SetsClockOffset_AndAppliesServerReasons()
    {
        // The server clock runs one hour ahead, so ClockOffset should come out near +60 minutes,
        // checked within a minute either way.
        var serverTime = DateTimeOffset.UtcNow.AddHours(1);
        var site = new FakeSite();
        // Only the heartbeat path gets a body. A minVersion of 999.0.0 is above this build, so it
        // is blocked, and latestVersion 999.1.0 reports an update. Every other path, the bye
        // included, gets 204.
        site.Answer = c => c.Path == "/api/launcher/heartbeat"
            ? (200, $$"""{"minVersion":"999.0.0","latestVersion":"999.1.0","serverTime":"{{serverTime:O}}","acReasons":["hwid_banned","cheat_tool_open"]}""")
            : (204, null);
        var api = site.Client();
        api.AccessToken = "t";
        var antiCheat = new AntiCheatClient(installed: () => true);
        // Seeds the client with one bad finding, so the first beat carries its reason, the
        // anti-cheat version and the hardware id.
        antiCheat.Take(new StatusMessage("2.0.0", [new Finding("hvci_off", CheckResult.Bad)], "HW1", DateTimeOffset.UtcNow));
        int acChanged = 0;
        antiCheat.Changed += (_, _) => acChanged++;
        var presence = new PresenceService(api, antiCheat, playing: () => true);
        var answered = new TaskCompletionSource<HeartbeatReply>();
        presence.Answered += (_, r) => answered.TrySetResult(r);
        using var stop = new CancellationTokenSource();

        // The loop's beat answers first. The token then stops it, and a manual beat and a bye
        // follow, which the asserts read as calls[0], calls[1] and calls[2].
        var loop = presence.RunAsync(signedIn: () => true, stop.Token);
        var reply = await answered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        stop.Cancel();
        await loop.WaitAsync(TimeSpan.FromSeconds(10));
        await presence.BeatAsync(default);
        await presence.ByeAsync();

        Assert.True(AppVersion.Blocked(AppVersion.Current, reply.MinVersion));
        Assert.True(AppVersion.Newer(AppVersion.Current, presence.Last!.LatestVersion));
        Assert.InRange(presence.ClockOffset!.Value, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61));
        var verdict = antiCheat.For(ServerKind.Public);
        // Changed fires once, and only hwid_banned reaches the Public verdict, so cheat_tool_open
        // does not count there.
        Assert.Equal((VerdictState.Blocked, 1), (verdict.State, acChanged));
        Assert.Equal(["hwid_banned"], verdict.Reasons);
        var calls = site.Calls;
        Assert.Equal(
            $$"""{"version":"{{AppVersion.Text}}","acState":"ready","playing":true,"acReasons":["hvci_off"],"acVersion":"2.0.0","acHwid":"HW1"}""",
            calls[0].Body);
        // The second beat already reports blocked from the first reply's reasons, while its own
        // reason list still holds only hvci_off.
        Assert.Contains("\"acState\":\"blocked\",\"playing\":true,\"acReasons\":[\"hvci_off\"]", calls[1].Body);
        Assert.Equal(("/api/launcher/bye", true), (calls[2].Path, calls[2].Marked));
        // Every call, the bye included, carries the access token as bearer.
        Assert.All(calls, c => Assert.Equal("t", c.Bearer));
    }

    [Fact]
    public async Task Heartbeat_SignedOut_SendsNothing_AndAFailedBeatKeepsTheLastReply()
    {
        // Every request fails with 500.
        var site = new FakeSite { Answer = _ => (500, null) };
        var presence = new PresenceService(site.Client(), new NullAntiCheatClient(), () => false);
        using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));

        // With signedIn false the loop sends nothing before its 200 ms token runs out.
        await presence.RunAsync(signedIn: () => false, stop.Token).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(site.Calls);

        // A manual beat still goes out while signed out. Its 500 gives null and leaves Last and
        // ClockOffset unset, and with NullAntiCheatClient the body reports not_installed.
        Assert.Null(await presence.BeatAsync(default));
        Assert.Equal((null, null), (presence.Last, presence.ClockOffset));
        Assert.Contains("\"acState\":\"not_installed\"", Assert.Single(site.Calls).Body);
    }
}
