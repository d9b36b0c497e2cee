/*
 * Immutable records for people, presence and friendships, where FriendView and RequestView both
 * embed a PersonView.
 */

namespace Selsatro.Launcher.Api;

public sealed record PersonView(Guid Id, string Name, string? Avatar, string? SteamId64);

/// <summary>
/// Only State is required, and every other presence field is nullable.
/// </summary>
public sealed record FriendPresence(
    string State,
    Guid? ServerId,
    string? ServerName,
    string? Map,
    string? Address,
    DateTimeOffset? LastSeenAt);

public sealed record FriendView(PersonView Person, FriendPresence Presence, int Unread, DateTimeOffset Since);

public sealed record RequestView(PersonView Person, DateTimeOffset At);
