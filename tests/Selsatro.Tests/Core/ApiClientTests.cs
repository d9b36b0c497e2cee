/*
 * ApiClient on a fake site: the 401 refresh-and-retry, the headers every call carries, and how
 * answers become ApiResults.
 */
using System.Net;
using Selsatro.Launcher.Api;

namespace Selsatro.Tests.Core;

public sealed class ApiClientTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with an empty Calls
    /// list.
    /// </summary>
    readonly FakeSite site = new();

    [Fact]
    public async Task AuthedCallRefusedWith401_IsRefreshedOnce_AndRetriedWithTheNewToken()
    {
        // Only a call carrying the bearer "new" succeeds; every other call gets a 401 with no
        // body.
        site.Answer = c => c.Bearer == "new" ? (200, """{"result":"sent"}""") : (401, null);
        var api = site.Client();
        api.AccessToken = "old";
        int refreshed = 0;
        // The refresher counts its calls and always hands back "new".
        api.Refresher = _ => { refreshed++; return Task.FromResult<string?>("new"); };

        var r = await api.PostAsync<RequestResult>("/api/launcher/friends/requests", new { steamId64 = "1" }, default, auth: true);

        Assert.Equal("sent", r.Value?.Result);
        Assert.Equal(1, refreshed);
        // The first call carries "old" and the retry carries "new"; the next line checks that the
        // same JSON body is sent both times.
        Assert.Equal(new[] { "old", "new" }, site.Calls.Select(c => c.Bearer));
        Assert.All(site.Calls, c => Assert.Equal("""{"steamId64":"1"}""", c.Body));
    }

    [Theory]
    [InlineData("new")]   // refused again: no second refresh
    [InlineData(null)]    // the session is over: the 401 stands, no resend
    public async Task SecondRefusal_OrNoNewToken_ReturnsThe401(string? fresh)
    {
        // Every call is refused, whatever token it carries.
        site.Answer = _ => (401, """{"error":"expired"}""");
        var api = site.Client();
        api.AccessToken = "old";
        int refreshed = 0;
        api.Refresher = _ => { refreshed++; return Task.FromResult(fresh); };

        // WaitAsync caps the wait at 10 s, so a refresh loop would fail the test instead of
        // hanging it.
        var r = await api.GetAsync<FriendSummary>("/api/launcher/friends/summary", default, auth: true).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((HttpStatusCode.Unauthorized, "expired", false), (r.Status, r.Error, r.Ok));
        Assert.Equal(1, refreshed);
        // With "new" the request is sent a second time and refused again, giving 2 calls; with
        // null there is no resend. In both cases AccessToken ends as whatever the refresher
        // returned.
        Assert.Equal(fresh is null ? 1 : 2, site.Calls.Count);
        Assert.Equal(fresh, api.AccessToken);
    }

    [Fact]
    public async Task BearerOnlyOnAuthedCalls_StateChangesMarked_PublicRefusalNotRefreshed()
    {
        // Only the public home path is refused, and the next assertion expects that refusal to
        // trigger no refresh.
        site.Answer = c => c.Path == "/api/public/home" ? (401, null) : (204, null);
        var api = site.Client();
        api.AccessToken = "t";
        int refreshed = 0;
        api.Refresher = _ => { refreshed++; return Task.FromResult<string?>("n"); };

        await api.GetAsync<HomeData>("/api/public/home", default);
        await api.DeleteAsync<Empty>("/api/launcher/friends/1", default, auth: true);
        await api.PostAsync<Empty>("/api/launcher/link/poll", null, default);

        Assert.Equal(0, refreshed);
        // The public GET carries neither bearer nor mark, the authed DELETE carries both, and the
        // unauthed POST carries the mark without a bearer, so the X-SELSATRO-Request mark follows
        // the method rather than auth.
        Assert.Equal(new (string?, bool)[] { (null, false), ("t", true), (null, true) }, site.Calls.Select(c => (c.Bearer, c.Marked)));
        // The user agent ends in the version given to the client.
        Assert.All(site.Calls, c => Assert.Equal("DalraZoLauncher/1.2.3", c.Agent));
        Assert.Throws<ArgumentException>(() => new ApiClient(new Uri("http://example.com/"), "1.2.3", site));
    }

    [Theory]
    [InlineData(204, null, true, null)]
    [InlineData(200, "{}", true, null)]
    [InlineData(200, "[]", false, "bad_json")]
    [InlineData(409, """{"error":"blocked"}""", false, "blocked")]
    [InlineData(500, "oops", false, null)]
    [InlineData(0, null, false, "network")]
    public async Task Answers_BecomeResults(int status, string? body, bool ok, string? error)
    {
        // Status 0 stands for a thrown HttpRequestException.
        site.Answer = _ => status == 0 ? FakeSite.Offline() : (status, body);

        var r = await site.Client().PostAsync<Empty>("/api/launcher/chat/x/read", null, default, auth: true);

        // Offline is true only for the thrown case; "[]" fails with bad_json, and a 500 with a
        // non-JSON body is not Ok and carries no error text.
        Assert.Equal((ok, error, status == 0), (r.Ok, r.Error, r.Offline));
    }
}
