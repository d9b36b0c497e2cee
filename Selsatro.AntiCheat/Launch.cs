/*
 * The arguments the launcher starts its checker with, and their parse on the checker's side:
 * "--anticheat", the launcher's pid and its start time in UTC ticks.
 */
using System.Globalization;

namespace Selsatro.AntiCheat;

public static class Launch
{
    public const string Switch = "--anticheat";

    public static string[] Arguments(int launcherPid, DateTime launcherStartUtc) =>
    [
        Switch,
        launcherPid.ToString(CultureInfo.InvariantCulture),
        launcherStartUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
    ];

    /// <summary>True when the arguments are exactly what <see cref="Arguments"/> builds.</summary>
    public static bool TryParse(string[] args, out int launcherPid, out DateTime launcherStartUtc)
    {
        launcherPid = 0;
        launcherStartUtc = default;
        if (args.Length != 3 || args[0] != Switch
            || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out launcherPid)
            || !long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
            || ticks > DateTime.MaxValue.Ticks)
        {
            return false;
        }
        launcherStartUtc = new DateTime(ticks, DateTimeKind.Utc);
        return true;
    }
}
