/*
 * Names what the shell found before launch: ready, or which requirement is missing.
 */
namespace Selsatro.Launcher.Game;

/// <summary>What the shell has checked before it asks the game to start.</summary>
public enum GameReadiness
{
    Ready,
    /// <summary>Steam is not running.</summary>
    NoSteam,
    /// <summary>CS2 is not installed.</summary>
    NoCs2,
}
