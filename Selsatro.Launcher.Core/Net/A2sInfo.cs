namespace Selsatro.Launcher.Net;

/// <summary>
/// One A2S_INFO reply from a game server: its name, the map, how many
/// players and bots are in, and how long the answer took.
/// </summary>
public sealed record A2sInfo(
    string Name,
    string Map,
    int Players,
    int MaxPlayers,
    int Bots,
    double RoundTripMs);
