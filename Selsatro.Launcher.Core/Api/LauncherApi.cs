/*
 * Immutable, data-only records for the signed-in player's profile and the heartbeat reply.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Selsatro.Launcher.Api;

public sealed record LauncherMe(string Name, string SteamId64, string? Avatar, LauncherPremium? Premium);

/// <summary>
/// AcReasons may be left out and then defaults to null.
/// </summary>
public sealed record HeartbeatReply(string MinVersion, string LatestVersion, DateTimeOffset ServerTime, IReadOnlyList<string>? AcReasons = null);
