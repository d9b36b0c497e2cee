/*
 * Immutable records carry the friends panel, search hits, counts and chat, with FriendsView
 * bundling the player's own person and presence with separate read-only request lists.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Selsatro.Launcher.Api;

public sealed record FriendsView(
    PersonView Me, FriendPresence MyPresence,
    IReadOnlyList<FriendView> Friends,
    IReadOnlyList<RequestView> Incoming, IReadOnlyList<RequestView> Outgoing,
    IReadOnlyList<RequestView> Blocked);

public sealed record SearchHit(PersonView Person, string Relation);

public sealed record FriendSummary(int Requests, int Unread);

/// <summary>A server as a friend names it — enough to offer a join.</summary>
public sealed record ServerRef(Guid Id, string Name, string Address);

/// <summary>
/// EditedAt and Deleted default to null and false, so a message built without them counts as
/// unedited and not deleted.
/// </summary>
public sealed record ChatMessage(
    long Id, Guid From, Guid To, ChatKind Kind, string? Body,
    ServerRef? Server, DateTimeOffset At, DateTimeOffset? ReadAt,
    DateTimeOffset? EditedAt = null, bool Deleted = false);

public sealed record ChatHistory(IReadOnlyList<ChatMessage> Messages, bool More);
