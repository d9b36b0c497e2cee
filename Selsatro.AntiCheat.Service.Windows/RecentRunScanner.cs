/*
 * Reads the UserAssist Count values of the current user, one subkey per GUID, and passes each
 * decoded name, its raw data and the current time to RecentRunRules.IsRecentCheat. The first match
 * ends the scan with one "cheat_tool_recent" detection that carries no pids. The entry source and
 * the clock can be swapped in.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

// Reads the shell's record of every program started under this account. Its value
// names are ROT13'd.
public sealed class RecentRunScanner : ILayer2Scanner
{
    private readonly Func<IEnumerable<(string Name, byte[] Data)>> _entries;
    private readonly Func<DateTimeOffset> _clock;

    public RecentRunScanner(Func<IEnumerable<(string, byte[])>>? entries = null, Func<DateTimeOffset>? clock = null)
    { _entries = entries ?? ReadEntries; _clock = clock ?? (() => DateTimeOffset.UtcNow); }

    public string Name => "recent-runs";
    public bool NeedsGame => false;
    public TimeSpan MinGap => TimeSpan.FromMinutes(2);

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        var now = _clock();
        // Entries are produced lazily, so stopping at the first match leaves the remaining
        // registry values unread.
        foreach (var (name, data) in _entries())
            if (RecentRunRules.IsRecentCheat(name, data, now))
                return [new Detection("cheat_tool_recent", [])];
        return [];
    }

    private static IEnumerable<(string Name, byte[] Data)> ReadEntries()
    {
        using var user = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
        // If the key is absent there are no entries, so there is no detection.
        if (user is null) yield break;
        foreach (var guid in user.GetSubKeyNames())
        {
            using var count = user.OpenSubKey($@"{guid}\Count");
            if (count is null) continue;
            foreach (var name in count.GetValueNames())
                if (count.GetValue(name) is byte[] data)
                    yield return (RecentRunRules.Rot13(name), data);
        }
    }
}
