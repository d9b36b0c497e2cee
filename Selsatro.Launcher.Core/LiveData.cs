/*
 * Serves servers, server details, the home feed and player profiles by sending one GET per call to
 * the site's public API through ApiClient. The data is live, so IsDemo is false.
 */
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>Reads from the website's API.</summary>
public sealed class LiveData : IGameData
{
    private readonly ApiClient api;

    public LiveData(ApiClient api) { this.api = api; }

    public bool IsDemo => false;

    public async Task<ApiResult<IReadOnlyList<ServerWithPlayers>>> ServersAsync(CancellationToken ct)
    {
        var r = await api.GetAsync<List<ServerWithPlayers>>("/api/public/servers", ct);
        // Wraps the list again as the read-only list type the interface returns, keeping the
        // status and error as they were.
        return new ApiResult<IReadOnlyList<ServerWithPlayers>>(r.Value, r.Status, r.Error);
    }

    public Task<ApiResult<ServerDetail>> ServerAsync(Guid id, CancellationToken ct) =>
        api.GetAsync<ServerDetail>($"/api/public/servers/{id}", ct);

    public Task<ApiResult<HomeData>> HomeAsync(CancellationToken ct) =>
        api.GetAsync<HomeData>("/api/public/home", ct);

    public Task<ApiResult<PlayerProfile>> ProfileAsync(string steamId64, CancellationToken ct) =>
        api.GetAsync<PlayerProfile>($"/api/public/players/{Uri.EscapeDataString(steamId64)}", ct);
}
