/*
 * Describes one listed server and derives whether it is full, and where to connect, from its raw
 * fields.
 */
namespace Selsatro.Launcher.Api;

/// <summary>
/// One server as the site's own directory sees it. Records with init
/// setters: the JSON is the shape.
/// </summary>
public sealed record PublicServer(
    Guid Id,
    string Name,
    ServerKind Type,
    string Map,
    int Players,
    int? MaxPlayers,
    bool Online,
    bool Maintenance,
    string Address,   // "ip:port"
    int Queue = 0
) {
    /// <summary>
    /// Full needs a positive MaxPlayers: 32 of 32 is full, while an unknown or zero maximum is
    /// never full.
    /// </summary>
    public bool Full => MaxPlayers is > 0 && Players >= MaxPlayers;

    /// <summary>
    /// "ip:port" split apart. Returns null for a string that isn't one, so a
    /// bad answer from the site never reaches the connection step.
    /// </summary>
    public (string Host, int Port)? Endpoint {
        get {
            var colon = Address.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(Address[(colon + 1)..], out var port)) {
                return null;
            }
            return port is > 0 and < 65536 ? (Address[..colon], port) : null;
        }
    }
}
