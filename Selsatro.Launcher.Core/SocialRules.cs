/*
 * Pure helpers behind the friends panel: time-ago wording, friend ordering, new-notice filtering,
 * join eligibility and card initials. None of them touch the network, and Fresh is the only one
 * with a side effect: it adds to the caller's seen set.
 */
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>
/// The decisions of the friends panel, kept out of the wpf code behind so
/// they can be tested.
/// </summary>
public static class SocialRules
{
    /// <summary>
    /// A span, turned into what is said about it: the wording is a
    /// token and a count the app fills in, so the panel follows the
    /// language the user chose.
    /// </summary>
    public static (string Key, int Value) Ago(TimeSpan span)
    {
        // Whole units are truncated: 59 s gives Time.Now, 90 min gives (Time.Hour, 1) and 47 h
        // gives (Time.Day, 1); a negative span also gives Time.Now.
        if (span < TimeSpan.FromMinutes(1)) return ("Time.Now", 0);
        if (span < TimeSpan.FromHours(1)) return ("Time.Min", (int)span.TotalMinutes);
        if (span < TimeSpan.FromDays(1)) return ("Time.Hour", (int)span.TotalHours);
        return ("Time.Day", (int)span.TotalDays);
    }

    /// <summary>
    /// Any state other than game or site, null included, ranks last.
    /// </summary>
    private static int Rank(string state) => state switch
    {
        "game" => 0,
        "site" => 1,
        _ => 2,
    };

    /// <summary>In game first, then on the site, then the rest; inside a group, the unread first.</summary>
    public static List<FriendView> Sorted(IEnumerable<FriendView> friends)
    {
        // OrderBy is stable. Sorting the bool in descending order puts true, meaning any unread,
        // first, and names break ties ignoring case in the current culture.
        return friends
            .OrderBy(f => Rank(f.Presence.State))
            .ThenByDescending(f => f.Unread > 0)
            .ThenBy(f => f.Person.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The notices not seen in this session, in the order they came.
    /// <paramref name="seen"/> is the session's memory; it is
    /// mutated here so the caller doesn't repeat itself.
    /// </summary>
    public static List<NoticeItem> Fresh(IEnumerable<NoticeItem> items, HashSet<Guid> seen)
    {
        var fresh = new List<NoticeItem>();
        foreach (var item in items.OrderBy(i => i.CreatedAt))
        {
            // Read items are skipped without being recorded. Add returns false for an id already
            // seen, which also drops a duplicate inside the same list.
            if (!item.Read && seen.Add(item.Id)) fresh.Add(item);
        }
        return fresh;
    }

    /// <summary>
    /// Joining needs somewhere to join: a friend who is in a game
    /// and telling us where it is. The address in the presence is
    /// "host:port"; anything else — no game, no address, no valid port —
    /// is not joinable, and the button stays off.
    /// </summary>
    public static bool CanJoin(FriendPresence? presence)
    {
        if (presence?.State != "game") return false;
        var addr = presence.Address;
        if (addr == null || addr.Length == 0) return false;

        var colon = addr.LastIndexOf(':');
        return colon > 0 && int.TryParse(addr[(colon + 1)..], out var port)
            && port is > 0 and < 65536;
    }

    /// <summary>The letter a friend's card starts with.</summary>
    public static string Initial(string name) =>
        name.Length == 0 ? "?" : name[..1].ToUpperInvariant();
}
