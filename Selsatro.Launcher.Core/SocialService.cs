/*
 * Maps each friends, chat and notification action onto exactly one ApiClient request with auth
 * set, and hands back the ApiResult as it came. Ids go into the route and optional values into the
 * query. SearchAsync trims and escapes the text, so " ann b " is sent as q=ann%20b, and
 * HistoryAsync adds ?before= only when a value is given. Bodies are anonymous objects such as {
 * accountId, steamId64 }, { body } or { ids }, so their property names are what the server
 * receives. Accepting a request and marking a chat read send no body at all.
 */
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>
/// Everything the friends panel does against the API: requests, accepted
/// ways in, chat.
///
/// Every call here is a plain REST request under the account's Bearer —
/// nothing is kept between them.
/// </summary>
public sealed class SocialService
{
    /// <summary>The longest chat message the launcher sends.</summary>
    public const int MaxMessage = 500;

    /// <summary>
    /// The client is the only state; every call passes auth: true so the request goes out with
    /// the account's credentials.
    /// </summary>
    private readonly ApiClient _api;

    public SocialService(ApiClient api)
    {
        _api = api;
    }

    // ---- friends ------------------------------------------------------

    /// <summary>Friends together with their presence.</summary>
    public Task<ApiResult<FriendsView>> FriendsAsync(CancellationToken ct) =>
        _api.GetAsync<FriendsView>("/api/launcher/friends", ct, auth: true);

    /// <summary>Counters for the header.</summary>
    public Task<ApiResult<FriendSummary>> SummaryAsync(CancellationToken ct = default) =>
        _api.GetAsync<FriendSummary>("/api/launcher/friends/summary", ct, auth: true);

    /// <summary>Who they might be.</summary>
    public Task<ApiResult<List<SearchHit>>> SearchAsync(string query, CancellationToken ct) =>
        _api.GetAsync<List<SearchHit>>("/api/launcher/friends/search?q=" + Uri.EscapeDataString(query.Trim()), ct, auth: true);

    /// <summary>
    /// A request for an account or a steam64. <c>Sent</c> means it lands in
    /// the notifications of the addressed account.
    /// </summary>
    public Task<ApiResult<RequestResult>> RequestAsync(Guid? accountId, string? steamId64,
        CancellationToken ct) =>
        _api.PostAsync<RequestResult>("/api/launcher/friends/requests", new { accountId, steamId64 }, ct, auth: true);

    /// <summary>
    /// Accepting is a POST with a null body; the id travels only in the route.
    /// </summary>
    public Task<ApiResult<Empty>> AcceptAsync(Guid id, CancellationToken ct) =>
        _api.PostAsync<Empty>($"/api/launcher/friends/{id}/accept", null, ct, auth: true);

    /// <summary>
    /// Removing is a DELETE on the same friend route, and its answer is read as Empty.
    /// </summary>
    public Task<ApiResult<Empty>> RemoveAsync(Guid id, CancellationToken ct) =>
        _api.DeleteAsync<Empty>($"/api/launcher/friends/{id}", ct, auth: true);

    // ---- chat ---------------------------------------------------------

    /// <summary>A page of the conversation; a null <paramref name="before"/> is its end.</summary>
    public Task<ApiResult<ChatHistory>> HistoryAsync(Guid friend, long? before, CancellationToken ct) =>
        _api.GetAsync<ChatHistory>($"/api/launcher/chat/{friend}" +
            (before is { } b ? $"?before={b}" : ""), ct, auth: true);

    /// <summary>Exactly one message out; a failure is left as the launcher saw it.</summary>
    public Task<ApiResult<ChatMessage>> SendAsync(Guid friend, string body, CancellationToken ct) =>
        _api.PostAsync<ChatMessage>($"/api/launcher/chat/{friend}",
            new { body }, ct, auth: true);

    /// <summary>A "join me" to one friend.</summary>
    public Task<ApiResult<ChatMessage>> InviteAsync(Guid friend, Guid serverId, CancellationToken ct) =>
        _api.PostAsync<ChatMessage>($"/api/launcher/chat/{friend}/invite",
            new { serverId }, ct, auth: true);

    /// <summary>Clears the conversation.</summary>
    public Task<ApiResult<Empty>> ClearAsync(Guid friend, CancellationToken ct) =>
        _api.DeleteAsync<Empty>($"/api/launcher/chat/{friend}", ct, auth: true);

    /// <summary>Everything up to now is read.</summary>
    public Task<ApiResult<Empty>> ReadAsync(Guid friend, CancellationToken ct) =>
        _api.PostAsync<Empty>($"/api/launcher/chat/{friend}/read", null, ct, auth: true);

    // ---- notifications ------------------------------------------------

    /// <summary>Everything that came, and what is still waiting for an answer.</summary>
    public Task<ApiResult<NoticeList>> NoticesAsync(CancellationToken ct = default) =>
        _api.GetAsync<NoticeList>("/api/launcher/notifications", ct, auth: true);

    /// <summary>Counters for the marker on the header.</summary>
    public Task<ApiResult<NoticeSummary>> NoticeSummaryAsync(CancellationToken ct = default) =>
        _api.GetAsync<NoticeSummary>("/api/launcher/notifications/summary", ct, auth: true);

    /// <summary>Marks what has just been seen; null ids mark them all.</summary>
    public Task<ApiResult<Empty>> NoticesReadAsync(IReadOnlyList<Guid>? ids, CancellationToken ct = default) =>
        _api.PostAsync<Empty>("/api/launcher/notifications/read",
            new { ids }, ct, auth: true);
}
