/*
 * Answers the IGameData calls from invented data held in static fields, each as an already
 * finished task with an OK result. The server list is built once, and the ping table, the detail
 * card and the home totals all read from it, so ids and player counts agree across screens.
 * Cancellation tokens are never read.
 */
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>
/// Invented data for the demo mode, so the player sees every screen filled
/// in.
/// </summary>
public sealed class DemoData : IGameData
{
    public bool IsDemo => true;

    /// <summary>
    /// Must stay above Servers: static fields initialize in textual order, and Build reads this
    /// array.
    /// </summary>
    static readonly string[] Names =
    [
        "Amirali", "SaraZ", "N1ma", "Pouya.exe", "Reza_awp", "Kiana", "Mahdi",
        "hesam", "Sina^", "Taha", "Amir.H", "Parsa", "Nazanin", "Dariush",
        "Behrad", "Yasin", "Ali-R", "Mobin", "Shayan", "Elnaz"
    ];

    public static readonly IReadOnlyList<ServerWithPlayers> Servers = Build();

    static List<ServerWithPlayers> Build()
    {
        var data = new (string Name, ServerKind Kind, string Map, int Players, int Max, bool Maintenance)[]
        {
            ("پابلیک ۱", ServerKind.Public, "de_mirage",  14, 16, false),
            ("پابلیک ۲", ServerKind.Public, "de_dust2",   16, 16, false),
            ("پابلیک ۳", ServerKind.Public, "de_inferno",  9, 16, false),
            ("میکس ۱",   ServerKind.Mix,    "de_ancient", 10, 10, false),
            ("میکس ۲",   ServerKind.Mix,    "de_nuke",     3, 10, false),
            ("AWP",      ServerKind.Awp,    "awp_lego_2", 12, 16, false),
            ("۱ در برابر ۱",                ServerKind.Duel,   "am_map",      0, 24, true),
        };

        var list = new List<ServerWithPlayers>();
        var n = 0;
        for (var i = 0; i < data.Length; i++)
        {
            var (name, kind, map, players, max, maintenance) = data[i];
            // With seven rows, i + 1 is one digit, so the last group stays twelve hex digits: the
            // first server gets ...0001 and the last ...0007.
            var id = new Guid($"00000000-0000-0000-0000-00000000000{i + 1}");

            // A server in maintenance gets an empty board and reports zero players. n is shared by
            // all servers, so names keep cycling from one board into the next; ToList runs the
            // query within this iteration, so n advances in order.
            var board = Enumerable.Range(0, maintenance ? 0 : players)
                .Select(p =>
                {
                    var playerName = Names[n++ % Names.Length];
                    // For p = 3 on the second server (i = 1): kills (21 + 3) % 28 = 24, score 48 +
                    // 3 = 51, deaths 16, ping 20 + 39 = 59, team 3 since p is odd.
                    var kills = (p * 7 + i * 3) % 28;
                    return new ScoreboardPlayer(
                        SteamId64: $"7656119800010{n:0000}", Name: playerName,
                        Team: p % 2 == 0 ? 2 : 3, Score: kills * 2 + p % 5,
                        Kills: kills, Deaths: (p * 5 + i) % 19,
                        Ping: 20 + (p * 13) % 60, Avatar: null);
                })
                .OrderByDescending(p => p.Score)
                .ToList();

            // Only a full server that isn't Mix gets two players queued, so the 16/16 public one
            // does and the 10/10 Mix one doesn't. Ports count up from 27015 by row.
            list.Add(new ServerWithPlayers(
                new PublicServer(id, name, kind, map, maintenance ? 0 : players, max, !maintenance,
                    Maintenance: maintenance, $"127.0.0.1:{27015 + i}",
                    Queue: players >= max && kind != ServerKind.Mix ? 2 : 0),
                board));
        }
        return list;
    }

    // Small fake ping table so the list and the detail card have something to
    // show.
    public static readonly IReadOnlyDictionary<Guid, double?> Pings =
        Servers.Select((s, i) => (s.Server.Id, (double?)(i switch
        {
            3 => 74, 5 => 128, 6 => null, _ => 18 + i * 7
        }))).ToDictionary(x => x.Id, x => x.Item2);

    private static ApiResult<T> Ok<T>(T value) where T : class
        => new(value, System.Net.HttpStatusCode.OK, null);

    public Task<ApiResult<IReadOnlyList<ServerWithPlayers>>> ServersAsync(CancellationToken ct)
        => Task.FromResult(Ok<IReadOnlyList<ServerWithPlayers>>(Servers));

    public Task<ApiResult<ServerDetail>> ServerAsync(Guid id, CancellationToken ct)
    {
        var item = Servers.FirstOrDefault(x => x.Server.Id == id);
        if (item is null)
            return Task.FromResult(new ApiResult<ServerDetail>(null, System.Net.HttpStatusCode.NotFound, "not_found"));

        var ranks = Names.Take(5).Select((name, i) =>
            new TopRank(i + 1, $"765611980001000{i}", name, 48000 - i * 6100, null)).ToList();
        var bans = new List<RecentBan>
        {
            new("Cheater99", "وال\u200Cهک", DateTimeOffset.UtcNow.AddHours(-5), null, "Ban"),
        };

        // A rough "how busy the day usually is" shape, so the chart has the
        // usual morning-low / evening-high curve in the demo too.
        var hourly = Enumerable.Range(0, 24)
            .Select(h => Math.Max(0, Math.Round(14 * Math.Sin((h - 9) / 24.0 * Math.PI * 1.6)
                + (h >= 18 && h <= 23 ? 3 : 0)))).ToList();

        // The hourly curve is negative before hour 9 and clamped to 0; at hour 20 it gives
        // round(14 × sin(0.733π) + 3) = round(13.4) = 13.
        return Task.FromResult(Ok(new ServerDetail(
            item.Server, item.Players, ranks, bans, hourly)));
    }

    public Task<ApiResult<HomeData>> HomeAsync(CancellationToken ct)
    {
        // Maintenance servers report 0 players, so live is 14+16+9+10+3+12+0 = 64 against a
        // capacity of 108; the fixed 6 online of 7 matches the one server in maintenance.
        var live = Servers.Sum(s => s.Server.Players);
        var cap = Servers.Sum(s => s.Server.MaxPlayers ?? 0);
        return Task.FromResult(Ok(new HomeData(
            new HomeStatus(live, cap, ServersOnline: 6, ServersTotal: 7, Accounts: 18420, PremiumPlayers: 940, BansThisWeek: 23))));
    }

    public static readonly PlayerProfile Profile = new(
        "76561198000100000", "Amirali", null,
        new RankView("Gold Nova II", 7, 27340, 4160, "Gold Nova III", 128),
        new ProfileStats(4210, 3180, 980, 2050, 312, 5120, 9100),
        Enumerable.Range(0, 30).Select(i =>
        {
            // i = 29 is today and i = 0 is 29 days back; every fourth day (i = 0, 4, ... 28) shows
            // no play, and i = 1 gives 200 + 37 = 237 XP.
            var day = DateTime.Today.AddDays(i - 29);
            return new DayPoint(day.ToString("yyyy-MM-dd"),
                Xp: i % 4 == 0 ? 0 : 200 + (i * 37) % 450,
                Kills: 10 + i % 15,
                Deaths: 8 + i % 9);
        }).ToList(),
        [
            new("de_mirage", 1210, 880, 1500, 2700),
            new("de_dust2", 980, 760, 1200, 2300),
            new("de_inferno", 640, 590, 820, 1600),
        ],
        new PremiumView(2, ["Public"]));

    /// <summary>
    /// Any steam id gets the same profile.
    /// </summary>
    public Task<ApiResult<PlayerProfile>> ProfileAsync(string steamId64, CancellationToken ct)
        => Task.FromResult(Ok(Profile));
}
