/*
 * Picks one server to suggest from a list and a ping lookup.
 */
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>
/// A server without a ping counts as double.MaxValue and so loses any tie on player count; when
/// nothing passes the filter, Best returns null.
/// </summary>
public static class Recommend
{
    /// <summary>
    /// The online, non-maintenance, non-full server with the most players,
    /// the shortest ping deciding between equally busy ones.
    /// Mix and Duel servers are left out: they have their own game modes,
    /// which aren't something this recommends a player to drop into.
    /// </summary>
    public static PublicServer? Best(IEnumerable<PublicServer> servers, Func<Guid, double?> ping)
        => servers
            .Where(s => s.Online && !s.Maintenance && !s.Full
                && s.Type != ServerKind.Mix && s.Type != ServerKind.Duel)
            .OrderByDescending(s => s.Players)
            .ThenBy(s => ping(s.Id) ?? double.MaxValue)
            .FirstOrDefault();
}
