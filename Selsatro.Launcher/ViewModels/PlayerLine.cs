/*
 * A player row with stats already formatted as text, plus the team number.
 */
namespace Selsatro.Launcher.ViewModels;

public sealed record PlayerLine(string Name, string Initial, string Kills, string Deaths, string Score, string Ping, int Team);
