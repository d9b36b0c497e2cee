/*
 * The stand-in's whole state, in memory and gone at exit: seeded players (every one an account
 * that can be approved on the /link page), the servers with their scoreboards, sign-in links and
 * sessions, friendships, requests, blocks, chat, notices, heartbeats and MVP moments. Whoever reads
 * or changes anything here holds Gate. Two timers keep the servers moving: players come and go
 * (Churn) and someone on a server is MVP now and then (Mvp).
 */
using System.Security.Cryptography;

namespace Selsatro.Stubs.Site;

public sealed record PresenceView(string State, Guid? ServerId, string? ServerName, string? Map, string? Address, DateTimeOffset? LastSeenAt);

public sealed record BeatBody(string? Version, string? AcState, bool Playing, List<string>? AcReasons, string? AcVersion, string? AcHwid);

public sealed class Player
{
    public Guid Id;
    public string Name = "", SteamId64 = "", AvatarV = "";
    public long Xp;
    public int PremiumLevel, HeadshotPct, AssistPct, Mvps, TrackMs, TrackHz;
    public DateTimeOffset PremiumEnds, LastSeen;
    public Guid Track;
    public List<string> Packages = [];
    public List<(string Map, int Kills, int Deaths, int RoundsWon, int Rounds)> Maps = [];
    public List<(string Day, long Xp, int Kills, int Deaths)> History = [];

    public bool Premium => PremiumLevel > 0 && PremiumEnds > DateTimeOffset.UtcNow;
    public string Avatar => $"/api/public/avatars/{SteamId64}?v={AvatarV}";
    public object Person => new { id = Id, name = Name, avatar = Avatar, steamId64 = SteamId64 };

    /// <summary>Binds a handler's Player to the account the auth middleware found for the bearer token.</summary>
    public static ValueTask<Player?> BindAsync(HttpContext c) => ValueTask.FromResult(c.Items["me"] as Player);
}

public sealed class Seat
{
    public required Player P;
    public int Team, Score, Kills, Deaths, Ping;
    /// <summary>Seated because the player's launcher said the game is running, not by the seed or churn.</summary>
    public bool Launcher;
}

public sealed class Server
{
    public Guid Id;
    public required ServerSeed Seed;
    public List<Seat> Seats = [];
    public double[] Hours = new double[24];
    public List<(string Name, string Reason, DateTimeOffset CreatedAt, DateTimeOffset? ExpiresAt, string Type)> Bans = [];

    public string Address => $"127.0.0.1:{Seed.Port}";
    public bool Open => Seed.Online && !Seed.Maintenance;

    public object View => new
    {
        id = Id, name = Seed.Name, type = Seed.Type, map = Seed.Map, players = Seats.Count,
        maxPlayers = Seed.MaxPlayers, online = Seed.Online, maintenance = Seed.Maintenance, address = Address,
        queue = 0,
    };

    public List<object> Scoreboard => Seats.Select(s => (object)new
    {
        steamId64 = s.P.SteamId64, name = s.P.Name, team = s.Team, score = s.Score, kills = s.Kills,
        deaths = s.Deaths, ping = s.Ping, avatar = s.P.Avatar,
    }).ToList();
}

public sealed class Session
{
    public required Player P;
    public string Refresh = "";
    /// <summary>Every access token handed out to the session, with its end: a refresh leaves the earlier ones good until then.</summary>
    public readonly Dictionary<string, DateTimeOffset> AccessEnds = [];
}

public sealed class Link
{
    public required string Code, Poll, Device;
    public DateTimeOffset Ends, LastPoll;
    public bool Denied;
    /// <summary>The account approved on the page; null while pending.</summary>
    public Player? P;
}

public sealed class Message
{
    public long Id;
    public Guid From, To;
    public string Kind = "Text";
    public string? Body;
    public object? Server;
    public DateTimeOffset At;
    public DateTimeOffset? ReadAt;

    public object View => new
    {
        id = Id, from = From, to = To, kind = Kind, body = Body, server = Server, at = At, readAt = ReadAt,
        editedAt = (DateTimeOffset?)null, deleted = false,
    };
}

public sealed class Notice
{
    public Guid Id = Guid.NewGuid();
    public required string Kind;
    public required Dictionary<string, string> Data;
    public string? Link;
    public DateTimeOffset CreatedAt;
    public bool Read;

    public object View => new { id = Id, kind = Kind, data = new Dictionary<string, string>(Data), link = Link, createdAt = CreatedAt, read = Read };
}

public sealed class World
{
    static readonly string[] First = ["Arash", "Shirin", "Kaveh", "Darya", "Babak", "Nasim", "Parsa", "Yasaman",
        "Omid", "Sina", "Roya", "Navid", "Mahsa", "Reza", "Leila", "Kian"];
    static readonly string[] BanReasons = ["wallhack", "aimbot", "toxic chat", "griefing", "team killing"];
    /// <summary>The launcher's rank ladder (Game/Ranks.cs): the XP each of the 18 ranks starts at, and its name.</summary>
    static readonly int[] RankXp = [0, 1_000, 2_500, 4_500, 7_500, 12_000, 17_500, 24_000, 31_500, 40_000, 50_000, 61_000,
        73_000, 86_000, 100_000, 115_000, 132_000, 150_000];
    static readonly string[] RankNames = ("Silver I,Silver II,Silver III,Silver IV,Silver Elite,Silver Elite Master,"
        + "Gold Nova I,Gold Nova II,Gold Nova III,Gold Nova Master,Master Guardian I,Master Guardian II,"
        + "Master Guardian Elite,Distinguished Master Guardian,Legendary Eagle,Legendary Eagle Master,"
        + "Supreme Master First Class,The Global Elite").Split(',');

    public readonly Lock Gate = new();
    public readonly Settings S;
    public readonly DateTimeOffset Started = DateTimeOffset.UtcNow;
    public readonly List<Player> Players = [];
    public readonly List<Server> Servers = [];
    /// <summary>Sessions by access token and by refresh token; every refresh adds an access token and replaces the refresh token.</summary>
    public readonly Dictionary<string, Session> ByAccess = [], ByRefresh = [];
    public readonly List<Link> Links = [];
    /// <summary>Friendships by the pair of ids, lower id first, with the day they began.</summary>
    public readonly Dictionary<(Guid, Guid), DateTimeOffset> Friends = [];
    public readonly List<(Guid From, Guid To, DateTimeOffset At)> Requests = [], Blocks = [];
    public readonly List<Message> Chat = [];
    /// <summary>Per reader and conversation, the last message id the reader cleared away.</summary>
    public readonly Dictionary<(Guid Me, Guid Other), long> Cleared = [];
    public readonly Dictionary<Guid, List<Notice>> Notices = [];
    public readonly Dictionary<Guid, (DateTimeOffset At, BeatBody Body)> Beats = [];
    public readonly List<(long Seq, Player P)> Moments = [];
    public long Seq { get; private set; }
    readonly Random _rng = new(7);

    public World(Settings s)
    {
        S = s;
        var now = DateTimeOffset.UtcNow;
        var maps = s.Servers.Select(x => x.Map).Distinct().DefaultIfEmpty("de_dust2").ToArray();
        for (int i = 0; i < 48; i++)
        {
            var p = new Player
            {
                Id = NewId(),
                Name = i < First.Length ? First[i] : First[i % First.Length] + _rng.Next(10, 100),
                SteamId64 = (76561198000000000L + _rng.Next(1, 99_999_999)).ToString(),
                AvatarV = Convert.ToHexStringLower(BitConverter.GetBytes(_rng.Next())),
                Xp = _rng.Next(0, 160_000),
                PremiumLevel = i == 0 || _rng.Next(4) == 0 ? _rng.Next(1, 4) : 0,
                PremiumEnds = now.AddDays(_rng.Next(3, 60)),
                HeadshotPct = _rng.Next(20, 60),
                AssistPct = _rng.Next(10, 30),
                Track = NewId(),
                TrackMs = _rng.Next(3000, 7000),
                TrackHz = _rng.Next(220, 880),
                LastSeen = now.AddMinutes(-_rng.Next(5, 5000)),
            };
            p.Packages = new[] { "vip", "mvp-music", "skins" }.Take(p.PremiumLevel).ToList();
            foreach (var map in maps.OrderBy(_ => _rng.Next()).Take(3))
            {
                int rounds = _rng.Next(100, 1500);
                p.Maps.Add((map, _rng.Next(50, 900), _rng.Next(50, 900), rounds * _rng.Next(40, 60) / 100, rounds));
            }
            for (int d = 13; d >= 0; d--)
                p.History.Add((now.AddDays(-d).ToString("yyyy-MM-dd"), _rng.Next(0, 800), _rng.Next(0, 60), _rng.Next(0, 60)));
            Players.Add(p);
        }

        foreach (var seed in s.Servers)
        {
            var server = new Server { Id = NewId(), Seed = seed };
            // An evening peak: the fewest players at 02:00 UTC, the most at 14:00 UTC.
            for (int h = 0; h < 24; h++)
                server.Hours[h] = Math.Round(seed.MaxPlayers * (0.5 - 0.45 * Math.Cos((h - 2) * Math.PI / 12)) * _rng.Next(70, 100) / 100, 1);
            for (int b = 0; b < 3; b++)
                server.Bans.Add((Players[_rng.Next(16, 48)].Name, BanReasons[_rng.Next(BanReasons.Length)],
                    now.AddHours(-_rng.Next(1, 400)), _rng.Next(3) == 0 ? null : now.AddDays(_rng.Next(1, 30)), b == 1 ? "mute" : "ban"));
            Servers.Add(server);
            // Kaveh (the third account) is seated first, so the first two have a friend to join;
            // the first two stay free for two launchers to sign in as.
            if (!seed.Online) continue;
            foreach (var p in Players.Skip(2).Where(p => SeatOf(p) is null)
                         .OrderBy(p => p == Players[2] ? -1 : _rng.Next()).Take(Math.Min(seed.Players, seed.MaxPlayers)).ToList())
                Sit(server, p, launcher: false);
        }

        Player arash = Players[0], shirin = Players[1], kaveh = Players[2];
        Friends[Pair(arash.Id, shirin.Id)] = now.AddDays(-40);
        Friends[Pair(arash.Id, kaveh.Id)] = now.AddDays(-12);
        Friends[Pair(shirin.Id, kaveh.Id)] = now.AddDays(-3);
        Requests.Add((Players[3].Id, arash.Id, now.AddHours(-3)));
        Requests.Add((arash.Id, Players[4].Id, now.AddHours(-20)));
        Blocks.Add((arash.Id, Players[6].Id, now.AddDays(-2)));
        Say(shirin, arash, "Text", "salam! mix tonight?", null, now.AddMinutes(-40));
        Notify(arash, "PremiumActivated", new() { ["level"] = arash.PremiumLevel.ToString(), ["days"] = "30",
            ["endsAt"] = arash.PremiumEnds.ToString("O") }, "/store", now.AddDays(-1));
        Notify(arash, "TicketAnswered", new() { ["number"] = "1024" }, "/support", now.AddHours(-5));
        Notify(shirin, "ClanInvite", new() { ["by"] = kaveh.Name, ["clan"] = "Persian Lions" }, null, now.AddHours(-2));
    }

    Guid NewId()
    {
        var b = new byte[16];
        _rng.NextBytes(b);
        return new Guid(b);
    }

    /// <summary>An unguessable token, URL-safe.</summary>
    public static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public Player? Find(Guid id) => Players.FirstOrDefault(p => p.Id == id);

    // ---- sessions -------------------------------------------------------

    /// <summary>The account behind the request's bearer token; null when none is sent, or it is unknown or expired.</summary>
    public Player? Bearer(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        return ByAccess.TryGetValue(token, out var s) && s.AccessEnds[token] > DateTimeOffset.UtcNow ? s.P : null;
    }

    /// <summary>
    /// A new token pair for the session. The old refresh token stops working (refresh rotation);
    /// the access tokens already handed out stay good until they expire.
    /// </summary>
    public object Issue(Session s)
    {
        ByRefresh.Remove(s.Refresh);
        var access = Token();
        s.Refresh = Token();
        s.AccessEnds[access] = DateTimeOffset.UtcNow.AddMinutes(S.AccessMinutes);
        ByAccess[access] = s;
        ByRefresh[s.Refresh] = s;
        return new
        {
            accessToken = access, refreshToken = s.Refresh, expiresIn = S.AccessMinutes * 60,
            account = new { displayName = s.P.Name, steamId64 = s.P.SteamId64, avatar = s.P.Avatar },
        };
    }

    /// <summary>Sign-out: every access token of the session and its refresh token stop working.</summary>
    public void End(Session s)
    {
        foreach (var access in s.AccessEnds.Keys)
            ByAccess.Remove(access);
        ByRefresh.Remove(s.Refresh);
    }

    // ---- servers and presence --------------------------------------------

    public (Server Server, Seat Seat)? SeatOf(Player p)
    {
        foreach (var server in Servers)
            foreach (var seat in server.Seats)
                if (seat.P == p) return (server, seat);
        return null;
    }

    void Sit(Server server, Player p, bool launcher) => server.Seats.Add(new Seat
    {
        P = p, Team = 2 + server.Seats.Count % 2, Score = _rng.Next(0, 40), Kills = _rng.Next(0, 30),
        Deaths = _rng.Next(0, 30), Ping = _rng.Next(5, 90), Launcher = launcher,
    });

    void Leave(Player p)
    {
        foreach (var server in Servers) server.Seats.RemoveAll(s => s.P == p);
        p.LastSeen = DateTimeOffset.UtcNow;
    }

    public bool Fresh(Player p) =>
        Beats.TryGetValue(p.Id, out var b) && DateTimeOffset.UtcNow - b.At < TimeSpan.FromSeconds(S.PresenceSeconds);

    /// <summary>On a server: "game"; a recent heartbeat: "site"; else "off".</summary>
    public PresenceView Presence(Player p)
    {
        if (SeatOf(p) is { } at)
            return new("game", at.Server.Id, at.Server.Seed.Name, at.Server.Seed.Map, at.Server.Address, DateTimeOffset.UtcNow);
        return new(Fresh(p) ? "site" : "off", null, null, null, null, Fresh(p) ? DateTimeOffset.UtcNow : p.LastSeen);
    }

    /// <summary>
    /// Stores a heartbeat. The game servers here are stand-ins too, so a launcher whose game runs
    /// sits on the busiest open server with room, and stands up when the game closes.
    /// </summary>
    public void Beat(Player p, BeatBody body)
    {
        Beats[p.Id] = (DateTimeOffset.UtcNow, body);
        p.LastSeen = DateTimeOffset.UtcNow;
        var seat = SeatOf(p);
        if (body.Playing && seat is null && Servers.Where(s => s.Open && s.Seats.Count < s.Seed.MaxPlayers)
                .OrderByDescending(s => s.Seats.Count).FirstOrDefault() is { } server)
            Sit(server, p, launcher: true);
        if (!body.Playing && seat is { Seat.Launcher: true }) Leave(p);
    }

    public void Bye(Player p)
    {
        Beats.Remove(p.Id);
        if (SeatOf(p) is { Seat.Launcher: true }) Leave(p);
        p.LastSeen = DateTimeOffset.UtcNow;
    }

    /// <summary>Stands up launchers that stopped beating, then one player leaves or joins a random open server.</summary>
    public void Churn()
    {
        foreach (var p in Players.Where(p => SeatOf(p) is { Seat.Launcher: true } && !Fresh(p)).ToList()) Leave(p);
        var open = Servers.Where(s => s.Open).ToList();
        if (open.Count == 0) return;
        var server = open[_rng.Next(open.Count)];
        var seeded = server.Seats.Where(s => !s.Launcher).ToList();
        var idle = Players.Where(p => SeatOf(p) is null && !Fresh(p)).ToList();
        if (_rng.Next(2) == 0 && seeded.Count > 0) Leave(seeded[_rng.Next(seeded.Count)].P);
        else if (server.Seats.Count < server.Seed.MaxPlayers && idle.Count > 0) Sit(server, idle[_rng.Next(idle.Count)], launcher: false);
    }

    /// <summary>Someone on an open server is the round's MVP, and their track is queued for every launcher.</summary>
    public void Mvp()
    {
        var seats = Servers.Where(s => s.Open).SelectMany(s => s.Seats).ToList();
        if (seats.Count == 0) return;
        var seat = seats[_rng.Next(seats.Count)];
        seat.Score += 2;
        seat.P.Mvps++;
        Moments.Add((++Seq, seat.P));
        if (Moments.Count > 200) Moments.RemoveAt(0);
    }

    public object Profile(Player p)
    {
        int i = RankXp.Count(t => p.Xp >= t) - 1;
        bool top = i == RankXp.Length - 1;
        int kills = p.Maps.Sum(m => m.Kills), roundsWon = p.Maps.Sum(m => m.RoundsWon);
        return new
        {
            steamId64 = p.SteamId64, name = p.Name, avatar = p.Avatar,
            rank = new
            {
                name = RankNames[i], index = i, xp = p.Xp, toNext = top ? (long?)null : RankXp[i + 1] - p.Xp,
                next = top ? null : RankNames[i + 1], position = (int?)Players.Count(o => o.Xp > p.Xp) + 1,
            },
            stats = new
            {
                kills, deaths = p.Maps.Sum(m => m.Deaths), assists = kills * p.AssistPct / 100,
                headshots = kills * p.HeadshotPct / 100, mvps = roundsWon / 10 + p.Mvps, roundsWon,
                rounds = (int?)p.Maps.Sum(m => m.Rounds),
            },
            history = p.History.Select(d => new { day = d.Day, xp = d.Xp, kills = d.Kills, deaths = d.Deaths }).ToList(),
            maps = p.Maps.Select(m => new { map = m.Map, kills = m.Kills, deaths = m.Deaths, roundsWon = m.RoundsWon, rounds = m.Rounds }).ToList(),
            premium = p.Premium ? new { level = p.PremiumLevel, packages = p.Packages.ToList() } : null,
        };
    }

    // ---- friends, chat, notices --------------------------------------------

    public static (Guid, Guid) Pair(Guid a, Guid b) => a.CompareTo(b) < 0 ? (a, b) : (b, a);

    public bool AreFriends(Player a, Player b) => Friends.ContainsKey(Pair(a.Id, b.Id));

    public bool Blocked(Player a, Player b) => Blocks.Any(x => (x.From, x.To) == (a.Id, b.Id) || (x.From, x.To) == (b.Id, a.Id));

    public List<(Player P, DateTimeOffset Since)> FriendsOf(Player me) => Friends
        .Where(f => f.Key.Item1 == me.Id || f.Key.Item2 == me.Id)
        .Select(f => (Find(f.Key.Item1 == me.Id ? f.Key.Item2 : f.Key.Item1)!, f.Value)).ToList();

    public string Relation(Player me, Player p) =>
        AreFriends(me, p) ? "friend"
        : Requests.Any(r => (r.From, r.To) == (p.Id, me.Id)) ? "incoming"
        : Requests.Any(r => (r.From, r.To) == (me.Id, p.Id)) ? "outgoing"
        : Blocked(me, p) ? "blocked" : "none";

    /// <summary>Accepts <paramref name="from"/>'s request to <paramref name="me"/>; false when there is none.</summary>
    public bool Accept(Player me, Player from)
    {
        if (Requests.RemoveAll(r => (r.From, r.To) == (from.Id, me.Id)) == 0) return false;
        Requests.RemoveAll(r => (r.From, r.To) == (me.Id, from.Id));
        Friends[Pair(me.Id, from.Id)] = DateTimeOffset.UtcNow;
        Notify(from, "FriendAccepted", new() { ["name"] = me.Name }, $"/players/{me.SteamId64}");
        return true;
    }

    /// <summary>The conversation as <paramref name="me"/> sees it: both directions, less what they cleared.</summary>
    public IEnumerable<Message> Between(Player me, Player other)
    {
        var cut = Cleared.GetValueOrDefault((me.Id, other.Id));
        return Chat.Where(m => m.Id > cut && ((m.From, m.To) == (me.Id, other.Id) || (m.From, m.To) == (other.Id, me.Id)));
    }

    public int Unread(Player me, Player from) => Between(me, from).Count(m => m.From == from.Id && m.ReadAt is null);

    public Message Say(Player from, Player to, string kind, string? body, object? server, DateTimeOffset? at = null)
    {
        var m = new Message { Id = Chat.Count + 1, From = from.Id, To = to.Id, Kind = kind, Body = body, Server = server, At = at ?? DateTimeOffset.UtcNow };
        Chat.Add(m);
        return m;
    }

    public List<Notice> NoticesOf(Player p) =>
        Notices.TryGetValue(p.Id, out var list) ? list : Notices[p.Id] = [];

    public void Notify(Player to, string kind, Dictionary<string, string> data, string? link, DateTimeOffset? at = null) =>
        NoticesOf(to).Add(new Notice { Kind = kind, Data = data, Link = link, CreatedAt = at ?? DateTimeOffset.UtcNow });
}
