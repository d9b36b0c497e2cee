/*
 * Wraps one HttpClient for calls to the backend and turns every answer into an ApiResult instead
 * of throwing. GetAsync, DeleteAsync and PostAsync all go through SendAsync, which adds the
 * request header, JSON body and bearer token, caps the call at CallTimeout, and on a 401 uses
 * Refresher once under _refreshGate before resending. A network failure or timeout gives status 0,
 * which ApiResult reads as Offline, while cancellation of the caller's own token is thrown.
 * GetBytesAsync fetches raw bodies the same way, without auth.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selsatro.Launcher.Api;

/// <summary>
/// One HTTPS connection to the game backend, patience included.
/// </summary>
/// <remarks>The client uses the system TLS implementation with its certificate validation left at the default.</remarks>
public sealed class ApiClient : IDisposable
{
    /// <summary>The JSON options the app sends and reads with.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A short call's ceiling — 10s.</summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);

    /// <summary>A download's ceiling — 30 minutes.</summary>
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    readonly HttpClient _http;
    /// <summary>
    /// Lets one refresh run at a time, so concurrent 401s call Refresher one after another rather
    /// than together.
    /// </summary>
    readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>The address every path is relative to.</summary>
    public Uri Base { get; }

    /// <summary>Produces a new access token when a call is refused as expired, or null when the session is truly over.</summary>
    public Func<CancellationToken, Task<string?>>? Refresher { get; set; }

    /// <summary>The bearer token sent on authorised calls.</summary>
    public string? AccessToken { get; set; }

    /// <param name="handler">Swapped in by the tests; production calls leave it out.</param>
    /// <exception cref="ArgumentException">the base address is neither HTTPS nor loopback.</exception>
    public ApiClient(Uri baseUri, string version, HttpMessageHandler? handler = null)
    {
        if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
        {
            throw new ArgumentException("Only https, or http on this PC.", nameof(baseUri));
        }

        Base = baseUri;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = baseUri;
        _http.Timeout = Timeout.InfiniteTimeSpan;

        // Each call sets its own cap, so the client itself never times out.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DalraZoLauncher/" + version);
    }

    /// <returns>the decoded body; the failure is carried in the result, the method never throws for a bad answer.</returns>
    /// <summary>A GET.</summary>
    public Task<ApiResult<T>> GetAsync<T>(string path, CancellationToken ct, bool auth = false) =>
        SendAsync<T>(HttpMethod.Get, path, null, auth, ct);

    /// <summary>A DELETE.</summary>
    public Task<ApiResult<T>> DeleteAsync<T>(string path, CancellationToken ct, bool auth = false) =>
        SendAsync<T>(HttpMethod.Delete, path, null, auth, ct);

    /// <summary>A POST with <paramref name="body"/> sent as JSON.</summary>
    public Task<ApiResult<T>> PostAsync<T>(string path, object? body, CancellationToken ct, bool auth = false) =>
        SendAsync<T>(HttpMethod.Post, path, body, auth, ct);

    /// <summary>Sends one call under <see cref="CallTimeout"/>; an authorised call refused with 401 refreshes the token once and is sent again.</summary>
    async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, bool auth, CancellationToken ct, bool retried = false)
    {
        using HttpRequestMessage request = new(method, path);
        // A fresh request is built on each attempt, including the retry, since an
        // HttpRequestMessage cannot be sent twice.
        HttpResponseMessage response;
        try
        {
            if (method != HttpMethod.Get)
            {
                // Every state change carries it and the server refuses one that does not.
                request.Headers.Add("X-SELSATRO-Request", "1");
            }

            if (body is not null)
            {
                // Serialised with Json: Web defaults (camelCase names) and enums written as their
                // names.
                request.Content = JsonContent.Create(body, options: Json);
            }

            if (auth)
            {
                // Read once into a local so the header uses a single value; with no token, an auth
                // call goes out without the header.
                string? token = AccessToken;
                if (token is not null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
            }

            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the call at 10 s or when the caller cancels, whichever comes
            // first.
            limit.CancelAfter(CallTimeout);
            response = await _http.SendAsync(request, limit.Token);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // The filter lets this catch only request failures and timeouts; when the caller's own
            // token is cancelled, the exception propagates.
            return new ApiResult<T>(default, 0, "network");
        }

        using (response)
        {
            // Only an auth call's first attempt with a Refresher set tries a refresh. The resend
            // passes retried: true, so a second 401 comes back as an ordinary failure.
            if (response.StatusCode == HttpStatusCode.Unauthorized && auth && !retried && Refresher is { } refresh)
            {
                // An expired token: one refresh, then the call again.
                await _refreshGate.WaitAsync(ct);
                try
                {
                    // A null from the refresher clears AccessToken, so later authorised calls go
                    // out without a bearer header.
                    AccessToken = await refresh(ct);
                }
                finally
                {
                    _refreshGate.Release();
                }

                // When no token came back, the original 401 falls through to the error parsing
                // below and is returned with its status.
                if (AccessToken is not null)
                {
                    return await SendAsync<T>(method, path, body, auth, ct, retried: true);
                }
            }

            if (response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.NoContent || response.Content.Headers.ContentLength == 0)
                {
                    // An empty 2xx counts as success only for T = Empty, whose single Value makes
                    // Ok true; any other T gets default, so Ok is false even though the status is
                    // 2xx.
                    return new ApiResult<T>(typeof(T) == typeof(Empty) ? (T)(object)Empty.Value : default, response.StatusCode, null);
                }

                try
                {
                    // A body of JSON null also decodes to default, leaving Ok false; malformed
                    // JSON gives the bad_json error below.
                    return new ApiResult<T>(await response.Content.ReadFromJsonAsync<T>(Json, ct), response.StatusCode, null);
                }
                catch (JsonException)
                {
                    return new ApiResult<T>(default, response.StatusCode, "bad_json");
                }
            }

            string? error = null;
            try
            {
                string text = await response.Content.ReadAsStringAsync(ct);
                // Only a body that starts with { is parsed. For {"error":"x"} the result carries
                // x, and any other body leaves the error null.
                if (text.StartsWith('{'))
                {
                    using JsonDocument document = JsonDocument.Parse(text);
                    error = document.RootElement.TryGetProperty("error", out JsonElement value) ? value.GetString() : null;
                }
            }
            catch (JsonException)
            {
            }

            return new ApiResult<T>(default, response.StatusCode, error);
        }
    }

    /// <returns>the bytes, or null for anything but a 2xx.</returns>
    /// <summary>Reads a raw body under <paramref name="timeout"/>, or <see cref="CallTimeout"/> when none is given; a network failure or timeout gives null, the caller's own cancellation throws.</summary>
    public async Task<byte[]?> GetBytesAsync(string path, CancellationToken ct, TimeSpan? timeout = null)
    {
        try
        {
            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The same limit covers both the headers and reading the body, so a large download
            // needs a longer timeout such as DownloadTimeout.
            limit.CancelAfter(timeout ?? CallTimeout);
            using HttpResponseMessage response = await _http.GetAsync(path, limit.Token);
            // A non-2xx gives null, just as a network failure does, so the caller cannot tell them
            // apart from the result.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(limit.Token) : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Disposes the handler and closes the connection.</summary>
    public void Dispose()
    {
        _http.Dispose();
        _refreshGate.Dispose();
    }
}
