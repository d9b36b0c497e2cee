/*
 * Immutable positional records with value equality; map statistics arrive already formatted as
 * strings.
 */
namespace Selsatro.Launcher.ViewModels;

public sealed record StatCard(string Value, string Label);
public sealed record DayBar(double Height, string Tip);
public sealed record MapLine(string Map, string Name, string Kills, string Kd, string Wins);
