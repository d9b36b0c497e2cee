namespace Selsatro.Launcher.Game;

/// <summary>
/// Where Steam and CS2 are on this machine, and whether the player chose each themselves.
/// </summary>
public sealed record SteamPaths(string? Steam, string? Cs2, bool SteamManual, bool Cs2Manual)
{
    /// <summary>Whether both are known.</summary>
    public bool Found => Steam is not null && Cs2 is not null;
}
