/*
 * The troubleshooter: its grading thresholds, the copyable report, and RunAsync's first steps
 * (loopback site, health, servers over a test A2S probe). RunAsync then sends HEAD to
 * steamcommunity.com and reads the Windows registry, which a test here may not reach, so the
 * run is stopped from the report callback at the "line" row, before those steps.
 */
using System.Net;
using Selsatro.Launcher;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Game;
using Selsatro.Launcher.Net;

namespace Selsatro.Tests.Core;

/// <summary>
/// Tests the Troubleshooter in two parts. The first is a RunAsync run against a loopback Http2
/// site, with a stubbed server list and a stubbed A2S query. The run is halted by throwing Stop
/// from the report callback once the "line" row arrives, and the rows reported so far are compared
/// as "code:grade" strings. The second part is the static Grading thresholds and the text layout of
/// Report.
/// </summary>
[Collection("AppPaths")]
public sealed class TroubleshooterTests : TempRoot
{
    /// <summary>
    /// A private exception type, so ThrowsAsync can tell the deliberate halt apart from any real
    /// failure inside RunAsync.
    /// </summary>
    private sealed class Stop : Exception;

    [Theory]
    [InlineData(HttpStatusCode.OK, "dns:Pass site:Pass server:A:Fail server:B:Fail line:Skipped")]
    [InlineData(HttpStatusCode.NotFound, "dns:Pass site:Pass server:A:Fail server:B:Fail line:Skipped")]
    [InlineData(HttpStatusCode.ServiceUnavailable, "dns:Pass site:Fail servers:Skipped line:Skipped")]
    public async Task RunAsync_up_to_the_line_row_on_loopback_only(HttpStatusCode health, string rows)
    {
        // Only the health status varies: 404 grades the site as Pass just like 200, while 503
        // fails it and skips the whole servers step.
        var site = new Http2().Set("/api/health", "{}", health);
        PublicServer Server(string name, string address) =>
            new(Guid.NewGuid(), name, ServerKind.Public, "de_dust2", 1, 10, true, false, address);
        var probes = new List<string>();
        var t = new Troubleshooter(site.Client(),
            _ => Task.FromResult<IReadOnlyList<PublicServer>>([Server("A", "127.0.0.1:27015"), Server("B", "127.0.0.1:27016"), Server("C", "no port")]),
            () => null)
        {
            // Each probe is recorded as host:port and answered with null, meaning no reply, so
            // servers A and B each grade Fail.
            Query = (h, p, _) => { probes.Add($"{h}:{p}"); return Task.FromResult<A2sInfo?>(null); },
        };
        var seen = new List<CheckResult>();

        // The "line" row is added to seen before the throw, so it appears in the compared rows as
        // Skipped.
        await Assert.ThrowsAsync<Stop>(() => t.RunAsync(r => { seen.Add(r); if (r.Code == "line") throw new Stop(); }));

        Assert.Equal(rows, string.Join(" ", seen.Select(r => $"{r.Code}:{r.Grade}")));
        // Six probes for the two servers with ports means three per server; C's address has no
        // port, so it is neither probed nor reported.
        Assert.Equal(health == HttpStatusCode.ServiceUnavailable ? 0 : 6, probes.Count);
    }

    /// <summary>
    /// Trace: null fails, 999 under pass=1000 passes, 1500 equal to pass=1500 only warns, and 3000
    /// equal to warn=3000 fails, so both bounds are strict less-than.
    /// </summary>
    [Theory]
    [InlineData(null, 1000, 3000, CheckGrade.Fail)]
    [InlineData(999.0, 1000, 3000, CheckGrade.Pass)]
    [InlineData(1500.0, 1500, 3000, CheckGrade.Warn)]
    [InlineData(3000.0, 1000, 3000, CheckGrade.Fail)]
    public void ByTime_passes_below_pass_warns_below_warn(double? ms, double pass, double warn, CheckGrade grade) =>
        Assert.Equal(grade, Grading.ByTime(ms, pass, warn));

    /// <summary>
    /// 150 ms still passes and 151 warns, so 150 is inclusive.
    /// </summary>
    [Theory]
    [InlineData(null, CheckGrade.Fail)]
    [InlineData(150.0, CheckGrade.Pass)]
    [InlineData(151.0, CheckGrade.Warn)]
    public void Server_fails_without_reply_and_warns_above_150(double? ms, CheckGrade grade) =>
        Assert.Equal(grade, Grading.Server(ms));

    /// <summary>
    /// Samples: "-" is a lost ping. With no samples it fails. Steady 40/42 passes, while swinging
    /// 40/60 warns and 40/100 fails on jitter. Thirty samples with only the ends answered fail on
    /// loss. Thirty with one lost only warn.
    /// </summary>
    [Theory]
    [InlineData("", CheckGrade.Fail)]
    [InlineData("40 42 40 42", CheckGrade.Pass)]
    [InlineData("40 60 40 60", CheckGrade.Warn)]
    [InlineData("40 - - - - - - - - - - - - - - - - - - - - - - - - - - - - 40", CheckGrade.Fail)]
    [InlineData("40 41 40 41 40 41 40 41 40 41 40 41 40 41 40 41 40 41 40 41 40 41 40 41 40 41 40 41 40 -", CheckGrade.Warn)]
    [InlineData("40 100 40 100", CheckGrade.Fail)]
    public void Line_goes_by_loss_and_jitter(string samples, CheckGrade grade) =>
        Assert.Equal(grade, Grading.Line(PingStats.From(samples.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s == "-" ? (double?)null : double.Parse(s)).ToList())));

    /// <summary>
    /// Grading uses the size of the offset, so -300 s warns like +300 would; no reading gives
    /// Skipped.
    /// </summary>
    [Theory]
    [InlineData(null, CheckGrade.Skipped)]
    [InlineData(90.0, CheckGrade.Pass)]
    [InlineData(-300.0, CheckGrade.Warn)]
    [InlineData(600.0, CheckGrade.Fail)]
    public void Clock_passes_under_2_minutes_warns_under_10(double? seconds, CheckGrade grade) =>
        Assert.Equal(grade, Grading.Clock(seconds is { } s ? TimeSpan.FromSeconds(s) : null));

    [Fact]
    public void Game_passes_only_when_ready_and_Report_lines_up_the_rows()
    {
        // Only Ready passes; both missing-prerequisite states fail.
        Assert.Equal([CheckGrade.Pass, CheckGrade.Fail, CheckGrade.Fail],
            new[] { GameReadiness.Ready, GameReadiness.NoSteam, GameReadiness.NoCs2 }.Select(Grading.Game));

        // Each row is the lowercase grade padded to eight characters, then the code, then the
        // detail. An empty detail leaves just the code, and the trailing newline yields a final
        // empty element.
        var lines = Troubleshooter.Report([new("dns", CheckGrade.Pass, "3 ms"), new("steam", CheckGrade.Skipped, "")]).Split('\n');

        Assert.StartsWith($"Persian Gulf launcher {AppVersion.Text} · ", lines[0]);
        Assert.Equal(["pass    dns 3 ms", "skipped steam", ""], lines[1..]);
    }
}
