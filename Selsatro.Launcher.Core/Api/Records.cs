/*
 * Immutable records with value equality hold the home-screen status, the player's rank, career
 * counters, daily activity points and per-map results, with HomeData simply wrapping one
 * HomeStatus.
 */
namespace Selsatro.Launcher.Api;

public sealed record HomeStatus(
    int PlayersOnline,
    int Slots,
    int ServersOnline,
    int ServersTotal,
    int Accounts,
    int PremiumPlayers,
    int BansThisWeek);

public sealed record HomeData(HomeStatus Status);

public sealed record RankView(
    string Name,
    int Index,
    long Xp,
    long? ToNext,
    string? Next,
    int? Position);

/// <summary>
/// Rounds is nullable while RoundsWon is not, so any ratio built from them must handle a missing
/// total.
/// </summary>
public sealed record ProfileStats(
    int Kills,
    int Deaths,
    int Assists,
    int Headshots,
    int Mvps,
    int RoundsWon,
    int? Rounds);

public sealed record DayPoint(string Day, long Xp, int Kills, int Deaths);

public sealed record MapStat(string Map, int Kills, int Deaths, int RoundsWon, int Rounds);
