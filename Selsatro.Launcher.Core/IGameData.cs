/*
 * Reads the web's game data (server list, one server, home page, player card), each as a
 * cancellable call returning ApiResult.
 */
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>The web's view of what is joinable.</summary>
public interface IGameData
{
    /// <summary>True on demo data.</summary>
    bool IsDemo { get; }

    /// <summary>
    /// All joinable servers, each paired with its players.
    /// </summary>
    Task<ApiResult<IReadOnlyList<ServerWithPlayers>>> ServersAsync(CancellationToken ct = default);

    /// <summary>One server, with its details.</summary>
    Task<ApiResult<ServerDetail>> ServerAsync(Guid id, CancellationToken ct = default);

    /// <summary>The home page's data.</summary>
    Task<ApiResult<HomeData>> HomeAsync(CancellationToken ct = default);

    /// <summary>A player's public card.</summary>
    Task<ApiResult<PlayerProfile>> ProfileAsync(string steamId64, CancellationToken ct = default);
}
