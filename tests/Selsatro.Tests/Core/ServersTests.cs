/*
 * The server list and the cards around it (LiveData on a fake site, DemoData), asking game servers
 * over A2S on a loopback responder, ping figures (PingBook, PingStats) and the suggested server
 * (Recommend), with the rules they rest on.
 */
using System.Net;
using Selsatro.Launcher;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Net;

namespace Selsatro.Tests.Core;

public sealed class ServersTests
{
    /// <summary>
    /// One full server (16 of 16) with a queue of 2, embedded in both the list and the detail
    /// replies.
    /// </summary>
    const string Server = """{"id":"11111111-1111-1111-1111-111111111111","name":"Public 1","type":"Public","map":"de_dust2","players":16,"maxPlayers":16,"online":true,"maintenance":false,"address":"127.0.0.1:27015","queue":2}""";

    [Fact]
    public async Task LiveData_ReadsList_Server_Home_AndPlayerCard()
    {
        var id = Guid.Parse("11111111-1111-1111-1111-111111111111");
        var site = new FakeSite();
        // Routes the four reads. The player id contains a space and must arrive escaped as %20,
        // and any other path gets 404.
        site.Answer = c => c.Path switch
        {
            "/api/public/servers" => (200, $$"""[{"server":{{Server}},"players":[{"steamId64":"7656","name":"Ann","team":3,"score":10,"kills":5,"deaths":2,"ping":30,"avatar":null}]}]"""),
            "/api/public/servers/" + "11111111-1111-1111-1111-111111111111" => (200, $$"""{"server":{{Server}},"players":[],"topRanks":[{"position":1,"steamId64":"7656","name":"Ann","xp":5000,"avatar":null}],"recentBans":[{"name":"Bob","reason":"wall","createdAt":"2026-01-01T00:00:00Z","expiresAt":null,"type":"Ban"}],"hours":[{{string.Join(",", Enumerable.Range(0, 24))}}]}"""),
            "/api/public/home" => (200, """{"status":{"playersOnline":40,"slots":64,"serversOnline":3,"serversTotal":4,"accounts":100,"premiumPlayers":5,"bansThisWeek":1}}"""),
            "/api/public/players/7656%201" => (200, """{"steamId64":"7656","name":"Ann","avatar":null,"rank":{"name":"Gold","index":7,"xp":100,"toNext":null,"next":null,"position":3},"stats":null,"history":[{"day":"2026-01-01","xp":10,"kills":1,"deaths":2}],"maps":[],"premium":null}"""),
            _ => (404, null),
        };
        IGameData data = new LiveData(site.Client());

        var list = (await data.ServersAsync()).Value!;
        var detail = (await data.ServerAsync(id)).Value!;
        var home = (await data.HomeAsync()).Value!;
        var card = (await data.ProfileAsync("7656 1")).Value!;

        var s = Assert.Single(list);
        // Full comes from 16 players of 16, and Endpoint splits the address into host and port.
        Assert.Equal((ServerKind.Public, true, 2, ("127.0.0.1", 27015)), (s.Server.Type, s.Server.Full, s.Server.Queue, s.Server.Endpoint!.Value));
        Assert.Equal(3, Assert.Single(s.Players).Team);
        // The hours array is built from 0 to 23, so it has 24 entries. A null expiresAt stays
        // null.
        Assert.Equal((24, "Ann", null), (detail.Hours.Count, detail.TopRanks[0].Name, detail.RecentBans[0].ExpiresAt));
        Assert.Equal(64, home.Status.Slots);
        Assert.Equal((3, 1), (card.Rank!.Position, card.History[0].Kills));
        // Every public read is a GET without a bearer token.
        Assert.All(site.Calls, c => Assert.Equal(("GET", null), (c.Method, c.Bearer)));

        // After the switch to 503, the result keeps the status and reports not Ok.
        site.Answer = _ => (503, null);
        var updating = await data.ServersAsync();
        Assert.Equal((HttpStatusCode.ServiceUnavailable, false), (updating.Status, updating.Ok));
    }

    [Fact]
    public async Task DemoData_FillsEveryScreen_FromOneSetOfServers()
    {
        IGameData demo = new DemoData();
        var list = (await demo.ServersAsync()).Value!;

        foreach (var s in list)
        {
            var d = (await demo.ServerAsync(s.Server.Id)).Value!;
            Assert.Equal(s.Server, d.Server);
            // Each detail must repeat its list entry, with 24 hours and one player per reported
            // player.
            Assert.Equal((24, s.Server.Players), (d.Hours.Count, d.Players.Count));
            Assert.True(DemoData.Pings.ContainsKey(s.Server.Id));
        }
        var home = (await demo.HomeAsync()).Value!.Status;
        // Home totals must equal the sum of players and the counts of online and all servers in
        // the same list.
        Assert.Equal((list.Sum(s => s.Server.Players), list.Count(s => s.Server.Online), list.Count), (home.PlayersOnline, home.ServersOnline, home.ServersTotal));
        // An unknown id gives NotFound rather than a demo server.
        Assert.Equal(HttpStatusCode.NotFound, (await demo.ServerAsync(Guid.NewGuid())).Status);
        Assert.NotNull((await demo.ProfileAsync("1")).Value!.Rank);
        Assert.True(demo.IsDemo);
    }

    [Fact]
    public async Task A2s_AnswersTheChallenge_ThenReadsTheServer()
    {
        // The responder reports 7 players.
        using var game = new FakeGameServer { Fill = [7] };

        var info = await A2s.QueryAsync("127.0.0.1", game.Port, default);

        Assert.Equal(("Test", "de_mirage", 7, 10, 1), (info!.Name, info.Map, info.Players, info.MaxPlayers, info.Bots));
        // Exactly one challenge round precedes the info reply.
        Assert.Equal(1, game.Challenged);
        Assert.InRange(info.RoundTripMs, 0, 1000);
    }

    [Fact]
    public async Task PingBook_AsksEachServerThreeTimes_AnUnreadableOneIsAllLoss()
    {
        using var good = new FakeGameServer();
        // A responder that answers with bytes that cannot be read.
        using var bad = new FakeGameServer { Garbage = true };
        Guid g = Guid.NewGuid(), b = Guid.NewGuid();
        var book = new PingBook();

        // Each entry pairs a server id with host and port.
        await book.MeasureAsync([(g, "127.0.0.1", good.Port), (b, "127.0.0.1", bad.Port)]);

        var ok = book.Of(g);
        var lost = book.Of(b);
        // Three answered samples give no loss, a Good band and a jitter.
        Assert.Equal((3, 0, 0.0, PingBand.Good), (ok.Samples, ok.Lost, ok.LossPercent, ok.Band));
        Assert.NotNull(ok.Jitter);
        // All three samples are lost, giving 100% loss, no median and band None.
        Assert.Equal((0, 3, 100.0, PingBand.None, null), (lost.Samples, lost.Lost, lost.LossPercent, lost.Band, lost.Median));
        // An id never measured gives PingStats.Empty.
        Assert.Equal(PingStats.Empty, book.Of(Guid.NewGuid()));
    }

    [Fact]
    public void PingBook_KeepsTheLatestTwenty()
    {
        var book = new PingBook();
        var id = Guid.NewGuid();
        // The first 5 of 25 samples are losses. Keeping the latest 20 drops all five, so Lost is
        // 0.
        for (int i = 0; i < 25; i++) book.Add(id, i < 5 ? null : 10);

        Assert.Equal((20, 0), (book.Of(id).Samples, book.Of(id).Lost));
    }

    /// <summary>
    /// "40 - 50 30" gives median 40, range 30 to 50, jitter (10+20)/2 = 15 from successive
    /// differences, and loss 1 of 4 = 25%. Two samples average to a median of 120. The bands run
    /// Good below 60, Okay from 60 to under 120, and Bad at 120.
    /// </summary>
    [Theory]
    [InlineData("40 - 50 30", 40.0, 30.0, 50.0, 15.0, 25.0, PingBand.Good)]
    [InlineData("119.9 5 200", 119.9, 5.0, 200.0, 154.95, 0.0, PingBand.Okay)]
    [InlineData("130 110", 120.0, 110.0, 130.0, 20.0, 0.0, PingBand.Bad)]
    [InlineData("60", 60.0, 60.0, 60.0, null, 0.0, PingBand.Okay)]
    [InlineData("59.9 - -", 59.9, 59.9, 59.9, null, 66.667, PingBand.Good)]
    [InlineData("- -", null, null, null, null, 100.0, PingBand.None)]
    [InlineData("", null, null, null, null, 0.0, PingBand.None)]
    public void PingStats_MedianRangeJitterLossAndBand(string samples, double? median, double? min, double? max, double? jitter, double loss, PingBand band)
    {
        // "-" stands for a lost sample. InvariantCulture reads the decimal point the same on any
        // machine.
        var s = PingStats.From(samples.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x == "-" ? (double?)null : double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToList());

        Assert.Equal((median, min, max, band), (s.Median, s.Min, s.Max, s.Band));
        // Nullness is checked first, then the value is compared to 6 places.
        Assert.Equal(jitter is null, s.Jitter is null);
        Assert.Equal(jitter ?? 0, s.Jitter ?? 0, 6);
        Assert.Equal(loss, s.LossPercent, 3);
    }

    [Fact]
    public void Recommend_PicksTheBusiestJoinableServer_PingBreakingTies()
    {
        // The Guid is built from n so each server has its own id, and max players is always 16.
        PublicServer S(int n, ServerKind kind, int players, bool online = true, bool maintenance = false) =>
            new(new Guid(n, 0, 0, new byte[8]), $"s{n}", kind, "de_dust2", players, 16, online, maintenance, "127.0.0.1:27015");
        PublicServer[] servers =
        [
            S(1, ServerKind.Public, 16), S(2, ServerKind.Mix, 15), S(3, ServerKind.Duel, 15),
            S(4, ServerKind.Public, 15, online: false), S(5, ServerKind.Awp, 15, maintenance: true),
            S(6, ServerKind.Public, 12), S(7, ServerKind.Fun, 12), S(8, ServerKind.Awp, 12), S(9, ServerKind.Public, 3),
        ];
        // Only s7 (Fun) and s8 (Awp) have a ping.
        double? Ping(Guid id) => id == servers[6].Id ? 80 : id == servers[7].Id ? 40 : null;

        // s1 is full, and s2 (Mix) and s3 (Duel) are not picked despite 15 players. s4 is offline
        // and s5 in maintenance. Among the 12-player servers, s8's 40 beats s7's 80 and s6's
        // unknown ping.
        Assert.Same(servers[7], Recommend.Best(servers, Ping));
        // None of the first five qualifies, so the result is null.
        Assert.Null(Recommend.Best(servers[..5], _ => 1));
    }

    [Theory]
    [InlineData(0, -1, true)]
    [InlineData(0, 5, true)]     // the protocol byte is never read
    [InlineData(1, -1, false)]   // bot count cut off
    [InlineData(5, -1, false)]   // app id and counts cut off
    [InlineData(7, -1, false)]   // the game string has no end
    [InlineData(0, 0, false)]    // not the A2S header
    [InlineData(0, 4, false)]    // not an S2A_INFO
    public void A2sParse_ReadsTheFields_OrNothingFromABadDatagram(int cut, int zeroAt, bool read)
    {
        var reply = FakeGameServer.Info("Name", "de_nuke", 9, 10, 2);
        // Overwrites one byte with zero to break a header or type byte.
        if (zeroAt >= 0) reply[zeroAt] = 0;

        // cut removes that many bytes from the end of the datagram.
        var parsed = A2s.Parse(reply.AsSpan(0, reply.Length - cut));

        Assert.Equal(read ? ("Name", "de_nuke", 9, 10, 2) : null, parsed);
    }

    /// <summary>
    /// Cases: four 0xFF bytes, type 0x41 and four nonce bytes. A nonce of only three bytes fails,
    /// as do type 0x49 and a broken header.
    /// </summary>
    [Theory]
    [InlineData("FFFFFFFF4111223344", "11223344")]
    [InlineData("FFFFFFFF41112233", null)]
    [InlineData("FFFFFFFF4911223344", null)]
    [InlineData("FFFFFF004111223344", null)]
    public void A2sChallenge_IsFourBytesAfterTypeA(string reply, string? nonce) =>
        Assert.Equal(nonce, A2s.Challenge(Convert.FromHexString(reply)) is { } n ? Convert.ToHexString(n) : null);

    /// <summary>
    /// Endpoint is null without a port, with an empty host, or with a port of 0, above 65535 or not
    /// numeric. Full needs players at least the max, and a null or zero max is never full.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.1:27015", 16, 16, "10.0.0.1", 27015, true)]
    [InlineData("host.example:1", 15, 16, "host.example", 1, false)]
    [InlineData("10.0.0.1", 5, null, null, 0, false)]
    [InlineData(":27015", 5, 0, null, 0, false)]
    [InlineData("10.0.0.1:0", 0, 0, null, 0, false)]
    [InlineData("10.0.0.1:65536", 0, 0, null, 0, false)]
    [InlineData("10.0.0.1:x", 0, 0, null, 0, false)]
    public void PublicServer_EndpointAndFull(string address, int players, int? max, string? host, int port, bool full)
    {
        var s = new PublicServer(Guid.Empty, "s", ServerKind.Public, "m", players, max, true, false, address);

        Assert.Equal(host is null ? null : (host, port), s.Endpoint);
        Assert.Equal(full, s.Full);
    }
}
