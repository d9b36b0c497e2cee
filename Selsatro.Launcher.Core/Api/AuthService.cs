/*
 * Signs the launcher in by device pairing and keeps the session alive. SignInAsync gets a code
 * from the site, shows it, opens the browser and polls until the player answers. ResumeAsync
 * restarts from the saved refresh token and falls back to the cached profile when the site can't
 * be reached. Keep and Forget set or drop both tokens together, writing through to TokenStore and
 * to the access token held on ApiClient, and each change to Account raises Changed.
 */
using System.Diagnostics;

namespace Selsatro.Launcher.Api;

/// <summary>
/// What the sign-in screen shows while it waits.
/// </summary>
public sealed record SignInProgress(string UserCode, string VerifyUrl, DateTimeOffset ExpiresAt);

/// <summary>
/// Device-pairing sign-in and the tokens behind it.
///
/// The access token lives only in memory — the whole point of a short token
/// is that a stolen one expires quickly, and it's useless without the
/// refresh token anyway. The refresh token sits DPAPI-sealed on disk: it
/// lives weeks, and it's worthless anywhere else.
/// </summary>
public sealed class AuthService {
    private ApiClient _api;
    private string    _version;

    private string? _refresh;

    public LauncherMe? Account { get; private set; }
    public bool        SignedIn => Account is not null;

    /// <summary>
    /// Fires whenever what the window shows about the account changes —
    /// signed in, signed out, or a new name/avatar.
    /// </summary>
    public event EventHandler? Changed;

    public AuthService(ApiClient api, string version) {
        _api     = api;
        _version = version;
    }

    /// <summary>
    /// This PC's name, cut to at most 48 characters.
    /// </summary>
    public static string DeviceName() {
        var name = Environment.MachineName;
        return name is null || name.Length <= 48 ? Environment.MachineName : name[..48];
    }

    /// <summary>Tries the saved session, quietly refreshing if the access half has lapsed.</summary>
    public async Task<(bool ready, bool offline)> ResumeAsync(CancellationToken ct = default) {
        // Outcomes are (true, false) when fully online, (true, true) when the site is unreachable
        // but a cached profile exists, and (false, false) otherwise.
        _refresh = TokenStore.Load();
        if (_refresh is null) {
            return (false, offline: false);
        }

        // RefreshAsync returns null both when the site can't be reached and when it refuses. A 401
        // refusal runs Forget, which nulls _refresh and deletes the profile cache, so the check
        // below fails for it. Any other failure keeps the token and falls back to the cache.
        if (await RefreshAsync(ct) is null) {
            // Couldn't reach the site. If the refresh token is still there,
            // say we *would* be signed in — the user shouldn't have to log
            // in just because they opened the launcher without internet.
            if (_refresh is not null && LoadCachedAccount() is { } cached) {
                Account = cached;
                Changed?.Invoke(this, EventArgs.Empty);
                return (true, offline: true);
            }
            return (false, offline: false);
        }

        // The refresh worked, so the profile is fetched with the new access token. If that fetch
        // fails the result is not ready, even though the new tokens are already kept.
        return await LoadAccountAsync(ct) ? (true, offline: false) : (false, offline: false);
    }

    /// <summary>
    /// Opens a sign-in and waits until it's done, refused, or run out.
    /// <paramref name="progress"/> gets the code to show.
    /// </summary>
    public async Task<SignInResult> SignInAsync(Action<SignInProgress> progress,
                                                Func<string, bool>     openBrowser,
                                                CancellationToken      ct) {
        // Cancellation through ct from the API calls ends as Cancelled rather than an exception;
        // an OperationCanceledException not caused by ct still propagates.
        try {
            return await SignInCoreAsync(progress, openBrowser, ct);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            return SignInResult.Cancelled;
        }
    }

    private async Task<SignInResult> SignInCoreAsync(Action<SignInProgress> progress,
                                                     Func<string, bool>     openBrowser,
                                                     CancellationToken      ct) {
        var start = await _api.PostAsync<LinkStart>("/api/launcher/link/start",
                                                    new { deviceName = DeviceName(), version = _version },
                                                    ct, auth: false);
        if (!start.Ok) {
            return start.Offline ? SignInResult.Offline : SignInResult.Failed;
        }

        var link     = start.Value!;
        // ExpiresIn counts seconds from now on this clock; 600 sets a deadline ten minutes away,
        // and that deadline bounds the polling loop.
        var expires  = DateTimeOffset.UtcNow.AddSeconds(link.ExpiresIn);

        progress(new SignInProgress(link.UserCode, link.VerifyUrl, expires));
        openBrowser(link.VerifyUrl);

        // Polls no faster than every 2 seconds, even if the site sends 0 or 1.
        var wait = TimeSpan.FromSeconds(Math.Max(2, link.Interval));

        while (DateTimeOffset.UtcNow < expires) {
            try {
                await Task.Delay(wait, ct);
            } catch (TaskCanceledException) {
                return SignInResult.Cancelled;
            }

            var poll = await _api.PostAsync<System.Text.Json.JsonElement>(
                "/api/launcher/link/poll", new { pollToken = link.PollToken }, ct, auth: false);

            // 202 means not approved yet. 429 adds 2 seconds each time, so 2s becomes 4s, then 6s.
            // 410 ends the attempt, as Denied only when the error is exactly "denied" and as
            // Expired otherwise.
            if (poll.Status == System.Net.HttpStatusCode.Accepted) { continue; }
            if (poll.Status == System.Net.HttpStatusCode.TooManyRequests) { wait += TimeSpan.FromSeconds(2); continue; }
            if (poll.Status == System.Net.HttpStatusCode.Gone)     { return poll.Error == "denied" ? SignInResult.Denied : SignInResult.Expired; }

            // A network failure is retried until the deadline rather than ending the sign-in.
            if (poll.Offline) { continue; }
            if (!poll.Ok) { return SignInResult.Failed; }

            var tokens = System.Text.Json.JsonSerializer.Deserialize<TokenPair>(poll.Value, ApiClient.Json);
            if (tokens is null) {
                return SignInResult.Failed;
            }

            // Tokens are stored before the profile fetch, so a failed fetch still leaves a saved
            // session for the next ResumeAsync.
            Keep(tokens);
            return await LoadAccountAsync(ct) ? SignInResult.SignedIn : SignInResult.Failed;
        }

        return SignInResult.Expired;
    }

    /// <summary>Swaps the refresh token for a fresh pair. Returns the new access token.</summary>
    public async Task<string?> RefreshAsync(CancellationToken ct = default) {
        if (_refresh is null) {
            return null;
        }

        var result = await _api.PostAsync<TokenPair>("/api/launcher/token/refresh",
                                                     new { refreshToken = _refresh }, ct, auth: false);
        if (result.Ok) {
            Keep(result.Value!);
            return result.Value!.AccessToken;
        }

        // A refusal — not a network problem. There's no session left to
        // keep, and they need to sign in again.
        if (result.Status == System.Net.HttpStatusCode.Unauthorized) {
            Log.Info("session ended by the site (" + result.Error + ")");
            Forget();
        }
        return null;
    }

    public async Task SignOutAsync(CancellationToken ct = default) {
        // Without an access token there's nothing for the authed logout call to end; the local
        // session is dropped either way, whatever the logout answer.
        if (_api.AccessToken is not null) {
            await _api.PostAsync<Empty>("/api/launcher/logout", null, ct, auth: true);
        }
        Forget();
    }

    private void Keep(TokenPair tokens) {
        _refresh            = tokens.RefreshToken;
        _api.AccessToken    = tokens.AccessToken;
        // Save doesn't throw on file errors, so if writing fails, memory holds the new tokens
        // while the file still holds the old refresh token.
        TokenStore.Save(tokens.RefreshToken);
    }

    private void Forget() {
        _refresh         = null;
        _api.AccessToken = null;
        Account          = null;
        TokenStore.Clear();
        try {
            if (File.Exists(AppPaths.ProfileCache)) { File.Delete(AppPaths.ProfileCache); }
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<bool> LoadAccountAsync(CancellationToken ct) {
        var me = await _api.GetAsync<LauncherMe>("/api/launcher/me", ct, auth: true);
        if (!me.Ok) {
            return false;
        }
        Account = me.Value;
        // Remember the name, so a later start with no internet still shows
        // who's signed in instead of asking them to go online just to say it.
        try {
            File.WriteAllText(AppPaths.ProfileCache,
                System.Text.Json.JsonSerializer.Serialize(
                    new LauncherMe(Account.Name, Account.SteamId64, Account.Avatar, null), ApiClient.Json));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* cache is best effort */ }

        // An avatar that changed on the site needs to reach the window now,
        // not whenever it next happens to redraw.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private static LauncherMe? LoadCachedAccount() {
        try {
            return File.Exists(AppPaths.ProfileCache)
                ? System.Text.Json.JsonSerializer.Deserialize<LauncherMe>(File.ReadAllText(AppPaths.ProfileCache), ApiClient.Json)
                : null;
        } catch (Exception e) when (e is IOException or System.Text.Json.JsonException) {
            return null;
        }
    }

    /// <summary>
    /// True only for a link we'd open ourselves anyway. Everything else is
    /// refused before Windows ever sees it — a <c>file://</c> or
    /// <c>steam://</c> here would be whatever the site was told to hand out.
    ///
    /// The dev address (http, loopback) is accepted because it's the host we
    /// *configured*, not one any response could name.
    /// </summary>
    public static bool IsOurs(string url, Uri origin, out Uri? link) {
        // link is set to the parsed Uri even when the answer is false, so callers must check the
        // return value before using it.
        link = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) {
            return false;
        }

        link = parsed;

        // Plain http is allowed only when both the link and the configured origin are loopback;
        // any port is accepted there.
        if (parsed.IsLoopback && origin.IsLoopback) {
            return parsed.Scheme is "http" or "https";
        }

        // Otherwise the link must be https on the origin's exact host, compared
        // case-insensitively; subdomains and other schemes fail.
        return parsed.Scheme == Uri.UriSchemeHttps &&
               string.Equals(parsed.Host, origin.Host, StringComparison.OrdinalIgnoreCase);
    }

    public static bool OpenInBrowser(string url, Uri origin) {
        if (!IsOurs(url, origin, out var link)) {
            return false;
        }

        try {
            // Passes the AbsoluteUri of the checked Uri rather than the raw string, and shell
            // execution hands it to the default handler for its scheme.
            Process.Start(new ProcessStartInfo(link!.AbsoluteUri) { UseShellExecute = true });
            return true;
        } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) {
            Log.Warn("browser didn't open", e);
            return false;
        }
    }
}
