/*
 * Sign-in by device pairing, the session's refresh and sign-out, through AuthService on a fake
 * site. Saving the refresh token is Windows DPAPI (TokenStore), which throws on Linux: the tests
 * follow each path up to that save, and ResumeAsync with a saved session (and its cached-profile
 * fallback) is left to Windows.
 */
using System.Diagnostics;
using System.Net;
using Selsatro.Launcher;
using Selsatro.Launcher.Api;

namespace Selsatro.Tests.Core;

/// <summary>
/// Uses TempRoot and writes AppPaths files, so it joins the collection that keeps such classes
/// apart.
/// </summary>
[Collection("AppPaths")]
public sealed class AuthServiceTests : TempRoot
{
    /// <summary>
    /// The start answer asks for a 1 s poll interval and expires in 600.
    /// </summary>
    const string Start = """{"userCode":"ABCD-1234","verifyUrl":"http://127.0.0.1:5000/link?c=ABCD","pollToken":"p1","interval":1,"expiresIn":600}""";
    const string Tokens = """{"accessToken":"a1","refreshToken":"r1","expiresIn":900,"account":{"displayName":"Ann","steamId64":"7656","avatar":null}}""";

    readonly FakeSite site = new();

    [Fact]
    public async Task SignIn_PollsThroughPendingOfflineAndSlowDown_ThenHoldsTheTokens_UpToTheWindowsTokenSave()
    {
        int polls = 0;
        // The polls run in order: pending (202), a thrown network failure, a slow-down (429), then
        // tokens from the fourth poll on; any other path gets a 404.
        site.Answer = c => c.Path switch
        {
            "/api/launcher/link/start" => (200, Start),
            "/api/launcher/link/poll" => ++polls switch
            {
                1 => (202, null),
                2 => FakeSite.Offline(),
                3 => (429, null),
                _ => (200, Tokens),
            },
            _ => (404, null),
        };
        var api = site.Client();
        var auth = new AuthService(api, "1.2.3");
        SignInProgress? shown = null;
        string? opened = null;

        // SignInAsync gets as far as saving the refresh token, which throws here; everything
        // asserted below is state set before that throw.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() =>
            auth.SignInAsync(p => shown = p, url => (opened = url) is not null, CancellationToken.None));

        // The progress callback got the user code, the opener got the verify address, and the api
        // already holds the new access token.
        Assert.Equal("ABCD-1234", shown!.UserCode);
        Assert.Equal("http://127.0.0.1:5000/link?c=ABCD", opened);
        Assert.Equal("a1", api.AccessToken);
        var calls = site.Calls;
        // calls[0] is link/start, and its body carries the version given to AuthService.
        Assert.Contains("\"version\":\"1.2.3\"", calls[0].Body);
        // Each of the four polls (pending, offline, slow-down, success) sends the same poll token.
        Assert.Equal(4, calls.Count(c => c.Path == "/api/launcher/link/poll" && c.Body == """{"pollToken":"p1"}"""));
        // Polls wait at least 2 s even though the site asks for 1; the slow-down adds 2 s more.
        Assert.True(calls[1].At - calls[0].At >= TimeSpan.FromSeconds(1.9));
        // calls[3] is the 429 poll and calls[4] the one after it; the 0.1 s below 4 s is slack for
        // timer jitter.
        Assert.True(calls[4].At - calls[3].At >= TimeSpan.FromSeconds(3.9));
    }

    [Fact]
    public async Task Refresh_OfflineOrFailingKeepsTheSession_RefusalSignsOut_UpToTheWindowsTokenSave()
    {
        // Every poll returns tokens at once.
        site.Answer = c => c.Path switch
        {
            "/api/launcher/link/start" => (200, Start),
            "/api/launcher/link/poll" => (200, Tokens),
            _ => (404, null),
        };
        var api = site.Client();
        var auth = new AuthService(api, "1.2.3");
        // Signing in up to the failing save leaves the api holding "a1" and the service holding
        // "r1".
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => auth.SignInAsync(_ => { }, _ => true, CancellationToken.None));
        // The cache file lets the test see which refresh outcomes delete it.
        File.WriteAllText(AppPaths.ProfileCache, """{"name":"Ann"}""");
        int changed = 0;
        auth.Changed += (_, _) => changed++;

        // Neither an offline refresh nor a 500 ends the session: each returns null and keeps the
        // token and the cache.
        foreach (var down in new Func<SiteCall, (int, string?)>[] { _ => FakeSite.Offline(), _ => (500, null) })
        {
            site.Answer = down;
            Assert.Null(await auth.RefreshAsync());
            Assert.Equal("a1", api.AccessToken);
            Assert.True(File.Exists(AppPaths.ProfileCache));
        }

        // A 401 on refresh signs out.
        site.Answer = _ => (401, """{"error":"revoked"}""");
        Assert.Null(await auth.RefreshAsync());
        // This second refresh sends no request: the count below is 3 (offline, 500, 401), not 4,
        // and Changed fired only once.
        Assert.Null(await auth.RefreshAsync());

        Assert.Equal(3, site.Calls.Count(c => c.Path == "/api/launcher/token/refresh" && c.Body == """{"refreshToken":"r1"}"""));
        Assert.Null(api.AccessToken);
        Assert.False(File.Exists(AppPaths.ProfileCache));
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task SignOut_EndsTheSessionOnTheSite_AndForgetsItHere()
    {
        // Every call succeeds with no body.
        site.Answer = _ => (204, null);
        var api = site.Client();
        api.AccessToken = "a1";
        var auth = new AuthService(api, "1.2.3");
        // Any content will do here; the test only checks that both files are gone afterwards.
        File.WriteAllText(AppPaths.Session, "sealed");
        File.WriteAllText(AppPaths.ProfileCache, "{}");
        bool changed = false;
        auth.Changed += (_, _) => changed = true;

        await auth.SignOutAsync();

        var call = Assert.Single(site.Calls);
        // Logout is a POST carrying the old bearer and the mark.
        Assert.Equal(("POST", "/api/launcher/logout", "a1", true), (call.Method, call.Path, call.Bearer, call.Marked));
        Assert.Null(api.AccessToken);
        Assert.False(File.Exists(AppPaths.Session) || File.Exists(AppPaths.ProfileCache));
        Assert.True(changed);
        // With the session file gone, ResumeAsync has nothing to resume.
        Assert.Equal((false, false), await auth.ResumeAsync());

        // A session file that cannot be deleted (made immutable here, as a file the account
        // may not delete is on Windows) still leaves the sign-out done, with nothing thrown.
        File.WriteAllText(AppPaths.Session, "sealed");
        Chattr("+i");
        // The finally clears the flag even if sign-out throws, so TempRoot.Dispose can still
        // delete the folder.
        try { await auth.SignOutAsync(); }
        finally { Chattr("-i"); }

        // Runs chattr with the flag and the session path and waits for it to finish.
        static void Chattr(string flag) => Process.Start("chattr", [flag, AppPaths.Session])!.WaitForExit();
    }
}

/// <summary>Sign-ins that end without tokens touch no file, so they run beside the others.</summary>
public sealed class AuthSignInEndTests
{
    /// <summary>
    /// Start status 0 is a thrown failure (Offline), start 500 is Failed, expiresIn 0 ends Expired,
    /// a 410 maps its error text to Denied or Expired, and a 400 with no error is Failed.
    /// </summary>
    [Theory]
    [InlineData(0, 0, null, 600, SignInResult.Offline)]
    [InlineData(500, 0, null, 600, SignInResult.Failed)]
    [InlineData(200, 0, null, 0, SignInResult.Expired)]
    [InlineData(200, 410, "denied", 600, SignInResult.Denied)]
    [InlineData(200, 410, "expired", 600, SignInResult.Expired)]
    [InlineData(200, 400, null, 600, SignInResult.Failed)]
    public async Task SignIn_EndsWithoutTokens(int start, int poll, string? error, int expiresIn, SignInResult expected)
    {
        var site = new FakeSite();
        // Only the start call can fail as offline; every poll answers with the poll status and the
        // optional error body.
        site.Answer = c => c.Path.EndsWith("/start")
            ? start == 0 ? FakeSite.Offline() : (start, $$"""{"userCode":"C","verifyUrl":"https://x","pollToken":"p","interval":2,"expiresIn":{{expiresIn}}}""")
            : (poll, error is null ? null : $$"""{"error":"{{error}}"}""");
        var auth = new AuthService(site.Client(), "1.2.3");

        Assert.Equal(expected, await auth.SignInAsync(_ => { }, _ => true, CancellationToken.None));
        // None of these endings leaves the user signed in.
        Assert.False(auth.SignedIn);
    }

    [Fact]
    public async Task SignIn_CancelledWhileWaiting_IsCancelled()
    {
        // Every call answers 200 with a start-shaped body, and the token cancels after 200 ms,
        // well inside the first wait before polling.
        var site = new FakeSite { Answer = _ => (200, """{"userCode":"C","verifyUrl":"https://x","pollToken":"p","interval":2,"expiresIn":600}""") };
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));

        Assert.Equal(SignInResult.Cancelled, await new AuthService(site.Client(), "1.2.3").SignInAsync(_ => { }, _ => true, cts.Token));
    }

    /// <summary>
    /// Loopback http is accepted when the origin is loopback, even on another port; host case does
    /// not matter; http against an https origin, a subdomain, another scheme, loopback against a
    /// public origin and an unparsable string are all refused.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:9/link", "http://127.0.0.1:5000/", true)]
    [InlineData("https://Example.com/link", "https://example.com/", true)]
    [InlineData("http://example.com/link", "https://example.com/", false)]
    [InlineData("https://evil.example.com/", "https://example.com/", false)]
    [InlineData("steam://run/730", "https://example.com/", false)]
    [InlineData("http://127.0.0.1/link", "https://example.com/", false)]
    [InlineData("not a url", "https://example.com/", false)]
    public void IsOurs_OpensOnlyHttpsOnTheSite_OrLoopbackInDevelopment(string url, string origin, bool ours) =>
        Assert.Equal(ours, AuthService.IsOurs(url, new Uri(origin), out _));
}
