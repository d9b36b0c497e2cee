/*
 * Immutable records for a server detail view: ServerDetail bundles the server with its scoreboard,
 * top ranks, recent bans and hourly figures, while ServerWithPlayers pairs the server with its
 * scoreboard alone.
 */
using System;
using System.Collections.Generic;

namespace Selsatro.Launcher.Api;

public sealed record ScoreboardPlayer(
    string SteamId64,
    string Name,
    int Team,
    int Score,
    int Kills,
    int Deaths,
    int Ping,
    string? Avatar);

public sealed record ServerWithPlayers(
    PublicServer Server,
    IReadOnlyList<ScoreboardPlayer> Players);

public sealed record TopRank(int Position, string SteamId64, string Name, long Xp, string? Avatar);

/// <summary>
/// ExpiresAt is nullable, so a ban can carry no expiry time, unlike CreatedAt.
/// </summary>
public sealed record RecentBan(
    string Name,
    string Reason,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    string Type);

public sealed record ServerDetail(
    PublicServer Server,
    IReadOnlyList<ScoreboardPlayer> Players,
    IReadOnlyList<TopRank> TopRanks,
    IReadOnlyList<RecentBan> RecentBans,
    IReadOnlyList<double> Hours);
