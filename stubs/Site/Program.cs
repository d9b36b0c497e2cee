/*
 * A stand-in for the game's website and the game servers' A2S answers, for running the launcher
 * locally. It is not the site: one process on this machine only, all in memory, that answers every
 * path the launcher's ApiClient calls (/api/... and /launcher/...) in the JSON shapes of the
 * launcher's records, and A2S_INFO on a loopback UDP port for each of its online servers. Sign-in
 * pairs through a page on the stand-in itself (/link), where any seeded account can be approved,
 * or the device denied, in place of the site's Steam login. Settings come from appsettings.json
 * beside this file or the command line; the README has the start command.
 */
using System.Net;
using Selsatro.Stubs.Site;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var settings = builder.Configuration.Get<Settings>() ?? new Settings();
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
        throw new InvalidOperationException($"{url}: the stand-in listens on this machine only (http://127.0.0.1:<port>)");
}
builder.WebHost.UseUrls(urls);

var app = builder.Build();
var world = new World(settings);
var release = new Release(settings, app.Logger);
var stopping = app.Lifetime.ApplicationStopping;
foreach (var server in world.Servers.Where(s => s.Seed.Online))
{
    var a2s = new A2sResponder(world, server);
    _ = a2s.RunAsync(stopping).ContinueWith(_ => a2s.Dispose());
    app.Logger.LogInformation("A2S for {Name} ({Type}) on udp {Address}", server.Seed.Name, server.Seed.Type, server.Address);
}
_ = Every(settings.ChurnSeconds, world.Churn);
_ = Every(settings.MvpSeconds, world.Mvp);

// Every state change under /api carries X-SELSATRO-Request (ApiClient adds it to each non-GET);
// every /api/launcher call but sign-in and refresh needs a live bearer token.
string[] open = ["/api/launcher/link/start", "/api/launcher/link/poll", "/api/launcher/token/refresh"];
app.Use(async (c, next) =>
{
    var path = c.Request.Path;
    if (path.StartsWithSegments("/api") && !HttpMethods.IsGet(c.Request.Method) && c.Request.Headers["X-SELSATRO-Request"] != "1")
    {
        await Err(403, "request_header").ExecuteAsync(c);
        return;
    }
    if (path.StartsWithSegments("/api/launcher") && !open.Contains(path.Value, StringComparer.OrdinalIgnoreCase))
    {
        Player? me;
        lock (world.Gate) me = world.Bearer(c);
        if (me is null)
        {
            await Err(401, "unauthorized").ExecuteAsync(c);
            return;
        }
        c.Items["me"] = me;
    }
    await next(c);
});

// Handlers below are synchronous and run whole under the world's lock.
var api = app.MapGroup("").AddEndpointFilter((ctx, next) =>
{
    lock (world.Gate) return next(ctx);
});

// ---- public ---------------------------------------------------------------

api.MapGet("/api/health", () => new { status = "ok", time = DateTimeOffset.UtcNow, serversOnline = world.Servers.Count(s => s.Seed.Online) });

api.MapGet("/api/public/servers", () => world.Servers.Select(s => new { server = s.View, players = s.Scoreboard }).ToList());

api.MapGet("/api/public/servers/{id:guid}", (Guid id) => world.Servers.FirstOrDefault(s => s.Id == id) is not { } s
    ? Err(404, "not_found")
    : Results.Ok(new
    {
        server = s.View,
        players = s.Scoreboard,
        // The best of those who play the server's map.
        topRanks = world.Players.Where(p => p.Maps.Any(m => m.Map == s.Seed.Map)).OrderByDescending(p => p.Xp).Take(10)
            .Select((p, i) => new { position = i + 1, steamId64 = p.SteamId64, name = p.Name, xp = p.Xp, avatar = p.Avatar }).ToList(),
        recentBans = s.Bans.OrderByDescending(b => b.CreatedAt)
            .Select(b => new { name = b.Name, reason = b.Reason, createdAt = b.CreatedAt, expiresAt = b.ExpiresAt, type = b.Type }).ToList(),
        hours = s.Hours.ToArray(),
    }));

api.MapGet("/api/public/home", () =>
{
    var online = world.Servers.Where(s => s.Seed.Online).ToList();
    return new
    {
        status = new
        {
            playersOnline = online.Sum(s => s.Seats.Count),
            slots = online.Sum(s => s.Seed.MaxPlayers),
            serversOnline = online.Count,
            serversTotal = world.Servers.Count,
            accounts = world.Players.Count,
            premiumPlayers = world.Players.Count(p => p.Premium),
            bansThisWeek = world.Servers.SelectMany(s => s.Bans).Count(b => b.CreatedAt > DateTimeOffset.UtcNow.AddDays(-7)),
        },
    };
});

api.MapGet("/api/public/players/{steamId64}", (string steamId64) =>
    world.Players.FirstOrDefault(p => p.SteamId64 == steamId64) is { } p ? Results.Ok(world.Profile(p)) : Err(404, "not_found"));

api.MapGet("/api/public/avatars/{id}", (string id) =>
    world.Players.Any(p => p.SteamId64 == id) ? Results.File(Media.Avatar(id), "image/png") : Err(404, "not_found"));

api.MapGet("/api/public/articles", (string? kind, int? take) =>
{
    var items = settings.Articles.Where(a => kind is null || a.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase))
        .OrderBy(a => a.HoursAgo).ToList();
    return new
    {
        total = items.Count,
        items = items.Take(Math.Clamp(take ?? 10, 1, 50)).Select(a => new
        {
            slug = a.Slug, title = a.Title, summary = a.Summary, titleEn = a.TitleEn, summaryEn = a.SummaryEn,
            publishedAt = world.Started.AddHours(-a.HoursAgo),
        }).ToList(),
    };
});

api.MapGet("/api/public/mvp/tracks/{id:guid}/audio", (Guid id) =>
    world.Players.FirstOrDefault(p => p.Track == id) is { } p ? Results.File(Media.Tone(p.TrackHz, p.TrackMs), "audio/wav") : Err(404, "not_found"));

// ---- sign-in --------------------------------------------------------------

api.MapPost("/api/launcher/link/start", (LinkStartBody body, HttpContext c) =>
{
    var now = DateTimeOffset.UtcNow;
    var device = body.DeviceName?.Trim() is { Length: > 0 } d ? d[..Math.Min(d.Length, 48)] : "?";
    var code = new string(System.Security.Cryptography.RandomNumberGenerator.GetItems<char>("BCDFGHJKLMNPQRSTVWXZ2456789", 8)).Insert(4, "-");
    var link = new Link { Code = code, Poll = World.Token(), Device = device, Ends = now.AddMinutes(settings.LinkMinutes) };
    world.Links.RemoveAll(l => l.Ends < now);
    world.Links.Add(link);
    return new
    {
        userCode = link.Code,
        verifyUrl = $"{c.Request.Scheme}://{c.Request.Host}/link?code={link.Code}",
        pollToken = link.Poll,
        interval = settings.PollSeconds,
        expiresIn = settings.LinkMinutes * 60,
    };
});

api.MapPost("/api/launcher/link/poll", (PollBody body) =>
{
    var now = DateTimeOffset.UtcNow;
    var link = world.Links.FirstOrDefault(l => l.Poll == body.PollToken);
    if (link is null || link.Ends < now) return Err(410, "expired");
    if (link.Denied)
    {
        world.Links.Remove(link);
        return Err(410, "denied");
    }
    // Faster than half the interval is too fast.
    var early = now - link.LastPoll < TimeSpan.FromSeconds(settings.PollSeconds / 2.0);
    link.LastPoll = now;
    if (early) return Err(429, "slow_down");
    if (link.P is null) return Results.StatusCode(202);
    world.Links.Remove(link);
    world.Notify(link.P, "NewSignIn", new() { ["device"] = link.Device }, null);
    return Results.Ok(world.Issue(new Session { P = link.P }));
});

api.MapPost("/api/launcher/token/refresh", (RefreshBody body) =>
    body.RefreshToken is { } token && world.ByRefresh.TryGetValue(token, out var session)
        ? Results.Ok(world.Issue(session))
        : Err(401, "invalid_token"));

api.MapPost("/api/launcher/logout", (HttpContext c) =>
{
    var token = c.Request.Headers.Authorization.ToString()[7..].Trim();
    if (world.ByAccess.TryGetValue(token, out var session)) world.End(session);
    return Results.NoContent();
});

api.MapGet("/api/launcher/me", (Player me) => new
{
    name = me.Name, steamId64 = me.SteamId64, avatar = me.Avatar,
    premium = me.Premium ? new { level = me.PremiumLevel, packages = me.Packages.ToList(), endsAt = me.PremiumEnds } : null,
});

// The page the verifyUrl opens. Steam's login is not stood in: the page lets one pick the account.
app.MapGet("/link", (string? code) => Page(code, null));
app.MapPost("/link", async (HttpContext c) =>
{
    var form = await c.Request.ReadFormAsync();
    lock (world.Gate)
    {
        var link = Pending(form["code"]);
        if (link is null) return Page(form["code"], "No sign-in is waiting for that code; it may have expired.");
        if (form["answer"] == "deny")
        {
            link.Denied = true;
            return Page(null, "Denied. The launcher will say so.");
        }
        link.P = Guid.TryParse(form["account"], out var id) ? world.Find(id) : null;
        return Page(null, link.P is null ? "Pick an account." : $"Signed in as {WebUtility.HtmlEncode(link.P.Name)}. Go back to the launcher.");
    }
});

// ---- presence -------------------------------------------------------------

api.MapPost("/api/launcher/heartbeat", (Player me, BeatBody body) =>
{
    world.Beat(me, body);
    string[] reasons = body.AcHwid is { } hwid && settings.BannedHwids.Contains(hwid, StringComparer.OrdinalIgnoreCase) ? ["hwid_banned"] : [];
    return new { minVersion = settings.MinVersion, latestVersion = settings.LatestVersion, serverTime = DateTimeOffset.UtcNow, acReasons = reasons };
});

api.MapPost("/api/launcher/bye", (Player me) =>
{
    world.Bye(me);
    return Results.NoContent();
});

api.MapGet("/api/launcher/mvp", (Player me, long? after) => new
{
    latest = world.Seq,
    events = world.Moments.Where(m => m.Seq > (after ?? 0)).TakeLast(20).Select(m => new
    {
        seq = m.Seq, steamId64 = m.P.SteamId64, url = $"/api/public/mvp/tracks/{m.P.Track}/audio",
        durationMs = m.P.TrackMs, mine = m.P == me,
    }).ToList(),
});

// ---- friends and chat -----------------------------------------------------

api.MapGet("/api/launcher/friends", (Player me) =>
{
    List<object> People(IEnumerable<(Guid Id, DateTimeOffset At)> list) =>
        list.Select(x => (object)new { person = world.Find(x.Id)!.Person, at = x.At }).ToList();
    return new
    {
        me = me.Person,
        myPresence = world.Presence(me),
        friends = world.FriendsOf(me).Select(f => new
        {
            person = f.P.Person, presence = world.Presence(f.P), unread = world.Unread(me, f.P), since = f.Since,
        }).ToList(),
        incoming = People(world.Requests.Where(r => r.To == me.Id).Select(r => (r.From, r.At))),
        outgoing = People(world.Requests.Where(r => r.From == me.Id).Select(r => (r.To, r.At))),
        blocked = People(world.Blocks.Where(b => b.From == me.Id).Select(b => (b.To, b.At))),
    };
});

api.MapGet("/api/launcher/friends/summary", (Player me) => new
{
    requests = world.Requests.Count(r => r.To == me.Id),
    unread = world.FriendsOf(me).Sum(f => world.Unread(me, f.P)),
});

api.MapGet("/api/launcher/friends/search", (Player me, string? q) =>
{
    q = q?.Trim() ?? "";
    return world.Players.Where(p => q.Length >= 2 && p != me && (p.SteamId64 == q || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
        .Take(20).Select(p => new { person = p.Person, relation = world.Relation(me, p) }).ToList();
});

api.MapPost("/api/launcher/friends/requests", (Player me, FriendRequestBody body) =>
{
    var to = body.AccountId is { } id ? world.Find(id) : world.Players.FirstOrDefault(p => p.SteamId64 == body.SteamId64?.Trim());
    if (to is null) return Err(404, "not_found");
    if (to == me) return Err(400, "self");
    if (world.Blocked(me, to)) return Err(403, "blocked");
    if (world.AreFriends(me, to)) return Err(409, "already_friends");
    // Asking someone who already asked you makes you friends.
    if (world.Accept(me, to)) return Results.Ok(new { result = "accepted" });
    if (!world.Requests.Any(r => (r.From, r.To) == (me.Id, to.Id)))
    {
        world.Requests.Add((me.Id, to.Id, DateTimeOffset.UtcNow));
        world.Notify(to, "FriendRequest", new() { ["name"] = me.Name }, $"/players/{me.SteamId64}");
    }
    return Results.Ok(new { result = "sent" });
});

api.MapPost("/api/launcher/friends/{id:guid}/accept", (Player me, Guid id) =>
    world.Find(id) is { } from && world.Accept(me, from) ? Results.NoContent() : Err(404, "no_request"));

// Ends a friendship, or drops a request either way.
api.MapDelete("/api/launcher/friends/{id:guid}", (Player me, Guid id) =>
    world.Friends.Remove(World.Pair(me.Id, id)) | world.Requests.RemoveAll(r => (r.From, r.To) == (me.Id, id) || (r.From, r.To) == (id, me.Id)) > 0
        ? Results.NoContent()
        : Err(404, "not_found"));

api.MapGet("/api/launcher/chat/{id:guid}", (Player me, Guid id, long? before) =>
{
    if (world.Find(id) is not { } other) return Err(404, "not_found");
    var page = world.Between(me, other).Where(m => before is null || m.Id < before).ToList();
    return Results.Ok(new { messages = page.TakeLast(30).Select(m => m.View).ToList(), more = page.Count > 30 });
});

api.MapPost("/api/launcher/chat/{id:guid}", (Player me, Guid id, ChatBody body) =>
{
    var text = body.Body?.Trim() ?? "";
    return text.Length == 0 ? Err(400, "empty") : text.Length > 500 ? Err(400, "too_long") : Say(me, id, "Text", text, null);
});

api.MapPost("/api/launcher/chat/{id:guid}/invite", (Player me, Guid id, InviteBody body) =>
{
    if (world.Presence(me).State != "game") return Err(409, "not_in_game");
    if (world.Servers.FirstOrDefault(s => s.Id == body.ServerId) is not { } s) return Err(404, "no_server");
    return Say(me, id, "Invite", null, new { id = s.Id, name = s.Seed.Name, address = s.Address });
});

api.MapDelete("/api/launcher/chat/{id:guid}", (Player me, Guid id) =>
{
    if (world.Find(id) is null) return Err(404, "not_found");
    world.Cleared[(me.Id, id)] = world.Chat.Count;
    return Results.NoContent();
});

api.MapPost("/api/launcher/chat/{id:guid}/read", (Player me, Guid id) =>
{
    if (world.Find(id) is not { } other) return Err(404, "not_found");
    foreach (var m in world.Between(me, other).Where(m => m.From == id && m.ReadAt is null)) m.ReadAt = DateTimeOffset.UtcNow;
    return Results.NoContent();
});

// ---- notices --------------------------------------------------------------

api.MapGet("/api/launcher/notifications", (Player me) => new
{
    unread = world.NoticesOf(me).Count(n => !n.Read),
    items = world.NoticesOf(me).OrderByDescending(n => n.CreatedAt).Take(50).Select(n => n.View).ToList(),
});

api.MapGet("/api/launcher/notifications/summary", (Player me) => new { unread = world.NoticesOf(me).Count(n => !n.Read) });

// ids null marks every notice read.
api.MapPost("/api/launcher/notifications/read", (Player me, ReadBody body) =>
{
    foreach (var n in world.NoticesOf(me).Where(n => body.Ids is null || body.Ids.Contains(n.Id))) n.Read = true;
    return Results.NoContent();
});

// ---- update channel ---------------------------------------------------------

api.MapGet("/launcher/{channel}/manifest.json", (string channel) =>
    release.Manifest(channel) is { } m ? Results.Bytes(m.Json, "application/json") : Err(404, "no_channel"));
api.MapGet("/launcher/{channel}/manifest.sig", (string channel) =>
    release.Manifest(channel) is { Sig: { } sig } ? Results.Bytes(sig, "text/plain") : Err(404, "not_signed"));
api.MapGet("/launcher/{channel}/signatures.json", (string channel) =>
    release.Manifest(channel) is not null ? Results.Bytes(release.Signatures.Json, "application/json") : Err(404, "no_channel"));
api.MapGet("/launcher/{channel}/signatures.sig", (string channel) =>
    release.Manifest(channel) is not null && release.Signatures.Sig is { } sig ? Results.Bytes(sig, "text/plain") : Err(404, "not_signed"));
api.MapGet("/launcher/{channel}/{version}/{**path}", (string channel, string version, string path) =>
    release.Manifest(channel) is not null && version == release.Folder && release.Files.TryGetValue(path, out var file)
        ? Results.Bytes(file, "application/octet-stream")
        : Err(404, "not_found"));

app.Run();

static IResult Err(int status, string code) => Results.Json(new { error = code }, statusCode: status);

Link? Pending(string? code) => world.Links.FirstOrDefault(l =>
    l.Code.Equals(code?.Trim(), StringComparison.OrdinalIgnoreCase) && l.P is null && !l.Denied && l.Ends > DateTimeOffset.UtcNow);

// A message from me to a friend; refused when the two are not friends or one blocked the other.
IResult Say(Player me, Guid id, string kind, string? text, object? server)
{
    if (world.Find(id) is not { } to) return Err(404, "not_found");
    if (world.Blocked(me, to)) return Err(403, "blocked");
    if (!world.AreFriends(me, to)) return Err(403, "not_friends");
    return Results.Ok(world.Say(me, to, kind, text, server).View);
}

IResult Page(string? code, string? note)
{
    var body = note is null ? "" : $"<p><b>{note}</b></p>";
    lock (world.Gate)
    {
        if (Pending(code) is { } link)
        {
            var accounts = string.Concat(world.Players.Select(p => $"<option value=\"{p.Id}\">{WebUtility.HtmlEncode(p.Name)} ({p.SteamId64})</option>"));
            body += $"""
                <p>The launcher on <b>{WebUtility.HtmlEncode(link.Device)}</b> asks to sign in. Code: <b>{link.Code}</b></p>
                <form method="post" action="/link"><input type="hidden" name="code" value="{link.Code}">
                <p>Sign in as <select name="account">{accounts}</select></p>
                <button name="answer" value="approve">Approve</button> <button name="answer" value="deny">Deny</button></form>
                """;
        }
        else if (note is null || code is not null)
        {
            body += """<form method="get" action="/link"><p>Code from the launcher: <input name="code"> <button>Go</button></p></form>""";
        }
    }
    return Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>Launcher sign-in (site stand-in)</title>"
        + $"<body style=\"font-family:sans-serif;max-width:36em;margin:3em auto\"><h1>Launcher sign-in</h1>{body}</body>", "text/html; charset=utf-8");
}

async Task Every(int seconds, Action tick)
{
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, seconds)));
    try
    {
        while (await timer.WaitForNextTickAsync(stopping))
            lock (world.Gate) tick();
    }
    catch (OperationCanceledException) { }
}

record LinkStartBody(string? DeviceName, string? Version);
record PollBody(string? PollToken);
record RefreshBody(string? RefreshToken);
record FriendRequestBody(Guid? AccountId, string? SteamId64);
record ChatBody(string? Body);
record InviteBody(Guid ServerId);
record ReadBody(List<Guid>? Ids);
