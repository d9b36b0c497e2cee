/*
 * Friends, search, requests, chat and notices through SocialService on a fake site, each call one
 * authorised request, and the friends panel's rules (SocialRules).
 */
using System.Net;
using Selsatro.Launcher;
using Selsatro.Launcher.Api;

namespace Selsatro.Tests.Core;

/// <summary>
/// Drives SocialService against a FakeSite whose per-test Answer function maps each request to a
/// status and body, while the site records every call's method, path, body and bearer token. Each
/// API test then checks two things: the parsed results, and the exact ordered list of requests the
/// service made. The constructor sets the client's access token before building the service, so
/// every recorded call can be checked for it. The SocialRules tests are pure functions:
/// relative-time buckets, friend-list order, unread notices deduplicated through a caller-owned
/// seen set, joinability from a presence address, and avatar initials.
/// </summary>
public sealed class SocialTests
{
    /// <summary>
    /// The account every canned reply describes and every friend or chat call targets; the asserted
    /// paths embed its string form, so changing it changes the expected paths too.
    /// </summary>
    static readonly Guid Ann = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");
    static readonly Guid Srv = Guid.Parse("5e000000-0000-0000-0000-000000000001");
    /// <summary>
    /// One person object reused inside the friends, incoming and search replies, so each parsed
    /// list points back to the same name.
    /// </summary>
    const string Person = """{"id":"aaaaaaaa-0000-0000-0000-000000000001","name":"Ann","avatar":null,"steamId64":"7656"}""";
    /// <summary>
    /// An Invite message carrying a server; the chat test also strips its kind field to see what a
    /// message without a kind parses to.
    /// </summary>
    const string Message = """{"id":7,"from":"aaaaaaaa-0000-0000-0000-000000000001","to":"aaaaaaaa-0000-0000-0000-000000000002","kind":"Invite","body":null,"server":{"id":"5e000000-0000-0000-0000-000000000001","name":"Public 1","address":"127.0.0.1:27015"},"at":"2026-01-01T10:00:00Z","readAt":null}""";

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh site whose recorded
    /// Calls start empty.
    /// </summary>
    readonly FakeSite site = new();
    readonly SocialService social;

    public SocialTests()
    {
        // The token is set on the client before the service wraps it; the bearer check at the end
        // of the first test depends on it.
        var api = site.Client();
        api.AccessToken = "t";
        social = new SocialService(api);
    }

    [Fact]
    public async Task Friends_Summary_Search_Request_Accept_Remove()
    {
        // The switch matches the exact path including its query string; the accept and delete
        // calls match nothing, so they fall to 204 with no body.
        site.Answer = c => c.Path switch
        {
            "/api/launcher/friends" => (200, $$"""{"me":{{Person}},"myPresence":{"state":"site"},"friends":[{"person":{{Person}},"presence":{"state":"game","serverId":null,"serverName":"Public 1","map":"de_dust2","address":"127.0.0.1:27015","lastSeenAt":null},"unread":2,"since":"2026-01-01T00:00:00Z"}],"incoming":[{"person":{{Person}},"at":"2026-01-02T00:00:00Z"}],"outgoing":[],"blocked":[]}"""),
            "/api/launcher/friends/summary" => (200, """{"requests":1,"unread":2}"""),
            "/api/launcher/friends/search?q=ann%20b" => (200, $$"""[{"person":{{Person}},"relation":"incoming"}]"""),
            "/api/launcher/friends/requests" => (200, """{"result":"accepted"}"""),
            _ => (204, null),
        };

        var view = (await social.FriendsAsync(default)).Value!;
        var summary = (await social.SummaryAsync()).Value!;
        // The padded query comes out trimmed and escaped as "?q=ann%20b"; if the escaping
        // differed, the request would miss its case and get a bodyless 204.
        var hits = (await social.SearchAsync("  ann b ", default)).Value!;
        // Both lookup fields are sent even when one is null; the asserted body shows accountId
        // serialized as null.
        var sent = await social.RequestAsync(null, "7656", default);
        var accepted = await social.AcceptAsync(Ann, default);
        var removed = await social.RemoveAsync(Ann, default);

        // This friend is in game with host and port, so CanJoin returns true.
        Assert.True(SocialRules.CanJoin(view.Friends[0].Presence));
        Assert.Equal((2, "Ann", "site"), (view.Friends[0].Unread, view.Incoming[0].Person.Name, view.MyPresence.State));
        Assert.Equal((1, 2), (summary.Requests, summary.Unread));
        Assert.Equal("incoming", Assert.Single(hits).Relation);
        Assert.Equal("accepted", sent.Value!.Result);
        Assert.True(accepted.Ok && removed.Ok);
        // Requests without a body leave a trailing space after the path in this format, which is
        // why those expected strings end in a space.
        Assert.Equal(new[]
        {
            "GET /api/launcher/friends ", "GET /api/launcher/friends/summary ", "GET /api/launcher/friends/search?q=ann%20b ",
            """POST /api/launcher/friends/requests {"accountId":null,"steamId64":"7656"}""",
            $"POST /api/launcher/friends/{Ann}/accept ", $"DELETE /api/launcher/friends/{Ann} ",
        }, site.Calls.Select(c => $"{c.Method} {c.Path} {c.Body}"));
        // Each of the six requests carried the "t" token as its bearer.
        Assert.All(site.Calls, c => Assert.Equal("t", c.Bearer));
    }

    [Fact]
    public async Task Chat_History_Send_Invite_Clear_Read()
    {
        // Dispatch is by method: a GET returns a history page, a POST not ending in /read echoes
        // the invite message, and everything else gets 204.
        site.Answer = c => c.Method switch
        {
            "GET" => (200, $$"""{"messages":[{{Message.Replace("\"kind\":\"Invite\",", "")}}],"more":true}"""),
            "POST" when !c.Path.EndsWith("/read") => (200, Message),
            _ => (204, null),
        };

        // The second argument becomes the before=41 query for paging back through history.
        var page = (await social.HistoryAsync(Ann, 41, default)).Value!;
        var text = await social.SendAsync(Ann, "gg", default);
        var invite = (await social.InviteAsync(Ann, Srv, default)).Value!;
        var cleared = await social.ClearAsync(Ann, default);
        var read = await social.ReadAsync(Ann, default);

        // The history message had its kind removed, yet it parses as ChatKind.Text, so Text is
        // what an absent kind becomes.
        Assert.Equal((ChatKind.Text, true), (page.Messages[0].Kind, page.More));
        Assert.True(text.Ok);
        Assert.Equal((ChatKind.Invite, Srv, "127.0.0.1:27015"), (invite.Kind, invite.Server!.Id, invite.Server.Address));
        Assert.True(cleared.Ok && read.Ok);
        Assert.Equal(new[]
        {
            $"GET /api/launcher/chat/{Ann}?before=41 ", $$"""POST /api/launcher/chat/{{Ann}} {"body":"gg"}""",
            $$"""POST /api/launcher/chat/{{Ann}}/invite {"serverId":"{{Srv}}"}""",
            $"DELETE /api/launcher/chat/{Ann} ", $"POST /api/launcher/chat/{Ann}/read ",
        }, site.Calls.Select(c => $"{c.Method} {c.Path} {c.Body}"));
    }

    [Fact]
    public async Task ChatRefused_CarriesTheSitesReason()
    {
        // Every request is refused with 403 and an error body.
        site.Answer = _ => (403, """{"error":"not_friends"}""");

        var r = await social.SendAsync(Ann, "hi", default);

        // The failed result keeps the HTTP status and the site's error string, and reports Ok as
        // false.
        Assert.Equal((HttpStatusCode.Forbidden, "not_friends", false), (r.Status, r.Error, r.Ok));
    }

    [Fact]
    public async Task Notices_List_Summary_MarkSome_MarkAll()
    {
        // A fresh id lets the test check that the same id is echoed back in the mark-read body.
        var id = Guid.NewGuid();
        site.Answer = c => c.Path switch
        {
            "/api/launcher/notifications" => (200, $$"""{"unread":1,"items":[{"id":"{{id}}","kind":"TicketAnswered","data":{"number":"1042"},"link":"/support","createdAt":"2026-01-01T00:00:00Z","read":false}]}"""),
            "/api/launcher/notifications/summary" => (200, """{"unread":1}"""),
            _ => (204, null),
        };

        var list = (await social.NoticesAsync()).Value!;
        var summary = (await social.NoticeSummaryAsync()).Value!;
        // A list of ids marks only those notices; null is sent as "ids":null.
        await social.NoticesReadAsync([id]);
        await social.NoticesReadAsync(null);

        Assert.Equal(("1042", 1, 1), (list.Items[0].Data["number"], list.Unread, summary.Unread));
        // Skip(2) passes over the list and summary GETs, leaving only the two mark-read bodies.
        Assert.Equal(new[] { $$"""{"ids":["{{id}}"]}""", """{"ids":null}""" }, site.Calls.Skip(2).Select(c => c.Body));
    }

    /// <summary>
    /// Ago truncates rather than rounds, for example: anything under 60 s (negative included) is
    /// Now with 0; 3599 s is 59 minutes; 5400 s (1.5 h) is 1 hour; 169200 s (47 h) is 1 day.
    /// </summary>
    [Theory]
    [InlineData(-5, "Time.Now", 0)]
    [InlineData(59, "Time.Now", 0)]
    [InlineData(60, "Time.Min", 1)]
    [InlineData(3599, "Time.Min", 59)]
    [InlineData(5400, "Time.Hour", 1)]
    [InlineData(169200, "Time.Day", 1)]
    public void Ago_TruncatesToWholeUnits(int seconds, string key, int value) =>
        Assert.Equal((key, value), SocialRules.Ago(TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void Sorted_InGameThenSiteThenOff_UnreadFirst_ThenByName()
    {
        // Builds a friend with a random id and a presence where only the state is set.
        FriendView F(string name, string state, int unread) =>
            new(new PersonView(Guid.NewGuid(), name, null, null), new FriendPresence(state, null, null, null, null, null), unread, default);

        var order = SocialRules.Sorted([F("zed", "off", 5), F("bob", "site", 0), F("Amy", "site", 0), F("cat", "site", 1), F("dan", "game", 0), F("eve", "away", 0)]);

        // Trace: dan is in game, so first. Among site friends, cat with unread comes before the
        // zero-unread Amy and bob, which go by name. zed is off and follows despite 5 unread.
        // eve's "away" sorts after off.
        Assert.Equal(["dan", "cat", "Amy", "bob", "zed", "eve"], order.Select(f => f.Person.Name));
    }

    [Fact]
    public void Fresh_GivesUnreadNoticesOnce_InTheOrderTheyCame()
    {
        NoticeItem N(Guid id, int minute, bool read = false) => new(id, "NewSignIn", new(), null, new DateTimeOffset(2026, 1, 1, 0, minute, 0, TimeSpan.Zero), read);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        var seen = new HashSet<Guid>();

        // Trace: b (minute 2) and a (minute 1) come back as a then b, ordered by time. The
        // repeated a is dropped, and the read c is skipped.
        var first = SocialRules.Fresh([N(b, 2), N(a, 1), N(c, 3, read: true), N(a, 1)], seen);
        // Both ids were added to seen by the first call, so the second call returns nothing.
        var again = SocialRules.Fresh([N(a, 1), N(b, 2)], seen);

        Assert.Equal([a, b], first.Select(n => n.Id));
        Assert.Empty(again);
        // Read notices are not recorded in seen.
        Assert.DoesNotContain(c, seen);
    }

    /// <summary>
    /// CanJoin needs state "game" and an address with both a host and a port; a missing host or
    /// port, an empty address, null, or a port above 65535 (70000) all refuse.
    /// </summary>
    [Theory]
    [InlineData("game", "10.0.0.1:27015", true)]
    [InlineData("site", "10.0.0.1:27015", false)]
    [InlineData("game", null, false)]
    [InlineData("game", "", false)]
    [InlineData("game", "10.0.0.1", false)]
    [InlineData("game", ":27015", false)]
    [InlineData("game", "10.0.0.1:70000", false)]
    public void CanJoin_NeedsAGameWithHostAndPort(string state, string? address, bool can) =>
        Assert.Equal(can, SocialRules.CanJoin(new FriendPresence(state, null, null, null, address, null)));

    /// <summary>
    /// An empty name gives "?" rather than throwing.
    /// </summary>
    [Theory]
    [InlineData("ann", "A")]
    [InlineData("", "?")]
    public void Initial_IsTheFirstLetterInCapitals(string name, string initial) =>
        Assert.Equal(initial, SocialRules.Initial(name));
}
