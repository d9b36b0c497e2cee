/*
 * Runs a fixed sequence of connectivity and readiness checks and grades each with the thresholds
 * in Grading. RunAsync walks them in order: name lookup, the site's health endpoint, each listed
 * server over A2S, a 30-probe line test to the fastest server, a Steam HEAD request, the local
 * game state and the clock offset. Each CheckResult goes to the caller's callback as soon as it is
 * graded and is also collected for the returned list. Report turns that list into copyable text.
 * Later steps depend on earlier ones: a failed site check leaves the server list empty, and no
 * replying server skips the line test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Game;
using Selsatro.Launcher.Net;

namespace Selsatro.Launcher;

/// <summary>The verdict of one check.</summary>
public enum CheckGrade
{
    Pass,
    Warn,
    Fail,
    /// <summary>
    /// Skipped marks a check with nothing to measure, such as an empty server list, no server to
    /// test the line against, or an unknown clock offset.
    /// </summary>
    Skipped
}

/// <summary>
/// One row in the troubleshoot panel. Code is the i18n key stem
/// (tshoot.&lt;code&gt;, tshoot.&lt;code&gt;.hint), Figures are pre-formatted
/// numbers rendered verbatim ("30 ms", "loss 0%"), empty when there is
/// nothing to show.
/// </summary>
public sealed record CheckResult(string Code, CheckGrade Grade, string Figures);

/// <summary>
/// The thresholds, one place.
/// </summary>
public static class Grading
{
    /// <summary>
    /// Connect and lookup times: below pass is a pass, below warn a warning,
    /// no answer or slower a failure.
    /// </summary>
    public static CheckGrade ByTime(double? ms, double pass, double warn) =>
        ms is not { } v
            ? CheckGrade.Fail
            : v < pass
                ? CheckGrade.Pass
                : v < warn
                    ? CheckGrade.Warn
                    : CheckGrade.Fail;

    /// <summary>
    /// The server ping: no reply fails, above 150 ms warns.
    /// </summary>
    public static CheckGrade Server(double? ms) =>
        ms is null ? CheckGrade.Fail : ms.Value > 150 ? CheckGrade.Warn : CheckGrade.Pass;

    /// <summary>
    /// The line to the server, its verdict: what the match runs on is
    /// mostly loss and jitter, not how far away it is. (Walls: loss 2% /
    /// 5%, jitter 15 / 30.)
    /// </summary>
    public static CheckGrade Line(PingStats s) =>
        s.Samples == 0
            ? CheckGrade.Fail
            : (s.LossPercent, jitter: s.Jitter ?? 0) switch
            {
                (<= 2, < 15) => CheckGrade.Pass,
                (< 5, < 30) => CheckGrade.Warn,
                _ => CheckGrade.Fail
            };

    /// <summary>
    /// Our clock's offset: under 2 minutes passes, under 10 warns, unknown
    /// is skipped.
    /// </summary>
    public static CheckGrade Clock(TimeSpan? offset) =>
        offset is null
            ? CheckGrade.Skipped
            : Math.Abs(offset.Value.TotalMinutes) < 2
                ? CheckGrade.Pass
                : offset?.TotalMinutes is { } m && Math.Abs(m) < 10
                    ? CheckGrade.Warn
                    : CheckGrade.Fail;

    /// <summary>
    /// Whether the game itself is fit to start.
    /// </summary>
    public static CheckGrade Game(GameReadiness r) =>
        r == GameReadiness.Ready ? CheckGrade.Pass : CheckGrade.Fail;
}

/// <summary>
/// "Why can't I play?" answers in a panel, concretely. It measures, per
/// service and the line to the server, and reports each result as it comes.
/// </summary>
public sealed class Troubleshooter
{
    /// <summary>
    /// The A2S probe, swappable so tests can run without a network.
    /// </summary>
    public Func<string, int, CancellationToken, Task<A2sInfo?>> Query { get; init; }

    /// <summary>
    /// The clock offset is supplied as a delegate and read only once, at the end of each run.
    /// </summary>
    public Troubleshooter(ApiClient api, Func<CancellationToken, Task<IReadOnlyList<PublicServer>>> servers,
        Func<TimeSpan?> knownClockOffset)
    {
        this.api = api;
        this.servers = servers;
        this.knownClockOffset = knownClockOffset;
        // This is only the default probe; because Query is init-only, an object initializer runs
        // after this body and can replace it.
        Query = (h, p, c) => A2s.QueryAsync(h, p, c, 1000);
    }

    private readonly ApiClient api;
    private readonly Func<CancellationToken, Task<IReadOnlyList<PublicServer>>> servers;
    private readonly Func<TimeSpan?> knownClockOffset;

    /// <summary>
    /// DNS -> the site's health -> each server over A2S -> the line to the
    /// nearest one -> Steam -> the game's readiness -> our clock.
    /// </summary>
    public async Task<IReadOnlyList<CheckResult>> RunAsync(Action<CheckResult> report, CancellationToken ct = default)
    {
        var all = new List<CheckResult>();
        // Every row goes through here, so the returned list and the callback always see the same
        // rows in the same order; an exception thrown by the callback ends the run.
        void Add(CheckResult r)
        {
            all.Add(r);
            report(r);
        }

        var sw = Stopwatch.StartNew();

        double? dnsMs = null;
        // A loopback base address has no name to look up, so it counts as an instant pass.
        if (api.Base.IsLoopback)
        {
            dnsMs = 0;
        }
        else
        {
            try
            {
                // An empty address list leaves dnsMs null, which grades as Fail. Only
                // SocketException is caught, so cancellation still ends the run.
                if ((await Dns.GetHostAddressesAsync(api.Base.Host, ct)).Length > 0)
                {
                    dnsMs = sw.Elapsed.TotalMilliseconds;
                }
            }
            catch (SocketException)
            {
            }
        }

        Add(new CheckResult("dns", Grading.ByTime(dnsMs, 1000, 3000), dnsMs is { } d ? $"{d:0} ms" : "—"));

        sw.Restart();
        var health = await api.GetAsync<JsonElement>("/api/health", ct, false);
        // Only an offline result or a 5xx status counts as unreachable; a 4xx still times as a
        // response.
        double? siteMs = !health.Offline && (int)health.Status < 500 ? sw.Elapsed.TotalMilliseconds : null;
        Add(new CheckResult("site", Grading.ByTime(siteMs, 1000, 3000), siteMs is { } s ? $"{s:0} ms" : "—"));

        // When the site check fails the server list is never fetched, so the servers row below is
        // Skipped and so is the line test.
        var list = siteMs is null ? [] : await servers(ct);

        (PublicServer? Server, double Ms) best = (null, double.MaxValue);
        foreach (var server in list.Where(x => x.Endpoint is not null))
        {
            var (host, port) = server.Endpoint!.Value;

            double? ms = null;
            // Up to three probes, stopping at the first reply. The row shows that reply's time,
            // not an average.
            for (var attempt = 0; attempt < 3 && ms is null; attempt++)
                ms = (await Query(host, port, ct))?.RoundTripMs;

            Add(new CheckResult("server:" + server.Name, Grading.Server(ms), ms is { } m ? $"{m:0} ms" : "—"));
            // The strict comparison keeps the first server on a tie. Replies of 40 ms and then 35
            // ms pick the second server.
            if (ms is { } v && v < best.Ms)
                best = (server, v);
        }

        if (list.Count == 0)
        {
            Add(new CheckResult("servers", CheckGrade.Skipped, "—"));
        }

        if (best.Server?.Endpoint is { } bestEp)
        {
            var samples = new List<double?>();
            // Thirty probes 100 ms apart. A cancellation during the delay throws instead of ending
            // the loop quietly.
            for (var i = 0; i < 30 && !ct.IsCancellationRequested; i++)
            {
                // A probe with no reply adds null, so the list has exactly one entry per attempt.
                samples.Add((await Query(bestEp.Host, bestEp.Port, ct))?.RoundTripMs);
                await Task.Delay(100, ct);
            }

            var stats = PingStats.From(samples);
            // A missing jitter or median prints as 0.
            Add(new CheckResult("line", Grading.Line(stats),
                $"loss {stats.LossPercent:0.#}% · jitter {stats.Jitter ?? 0:0.#} ms · {stats.Median ?? 0:0} ms"));
        }
        else
        {
            Add(new CheckResult("line", CheckGrade.Skipped, "—"));
        }

        var steam = await SteamReachMs(ct);
        // The HttpClient gives up after 3 seconds and that yields null, so a reply slower than
        // 3000 ms always grades Fail. No figure is shown for this row.
        Add(new CheckResult("steam", Grading.ByTime(steam, 1500, 3000), ""));

        var readiness = SteamGame.Readiness();
        // Only NoSteam and NoCs2 get their own codes; every other non-Ready state shares the plain
        // game code but still grades Fail.
        var gameCode = readiness switch
        {
            GameReadiness.NoSteam => "game:no_steam",
            GameReadiness.NoCs2 => "game:no_cs2",
            _ => "game"
        };
        Add(new CheckResult(gameCode, Grading.Game(readiness), ""));

        var clockOffset = knownClockOffset();
        // The format always carries a sign except at zero. An offset of 90.4 s prints as +90 s and
        // grades Pass, since 1.5 minutes is under 2.
        Add(new CheckResult("clock", Grading.Clock(clockOffset),
            clockOffset is { } o ? $"{Math.Round(o.TotalSeconds):+0;-0;0} s" : "—"));

        return all;
    }

    /// <summary>
    /// The Steam community site's response time to a HEAD request, null on
    /// any failure; 3 seconds end to end.
    /// </summary>
    private static async Task<double?> SteamReachMs(CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        try
        {
            var sw = Stopwatch.StartNew();
            // The timing covers the request until the response headers arrive.
            using var resp = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, "https://steamcommunity.com/"), ct);
            return sw.Elapsed.TotalMilliseconds;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, so an HttpClient timeout
            // gives null while the caller's cancellation propagates.
            return null;
        }
    }

    /// <summary>
    /// The results as one plain report, so the copy button has something
    /// to put in a message.
    /// </summary>
    public static string Report(IEnumerable<CheckResult> results)
    {
        // The header carries the app version and the current UTC time to the minute.
        var sb = new StringBuilder($"Persian Gulf launcher {AppVersion.Text} · {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm} UTC\n");
        foreach (var r in results)
        {
            // The grade is lowercased and padded to 7 columns, so codes line up. TrimEnd drops the
            // trailing space when Figures is empty, giving for example "pass    steam".
            sb.Append($"{r.Grade.ToString().ToLowerInvariant(),-7} {r.Code} {r.Figures}".TrimEnd()).Append('\n');
        }

        return sb.ToString();
    }
}
