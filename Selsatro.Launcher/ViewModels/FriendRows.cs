/*
 * Holds small UI helpers used across view models: clipboard copying that tolerates a busy
 * clipboard, and relative and clock time text. It also holds the row types that wrap friend and
 * request views for binding. Rows read everything from their View on each access, so new data
 * means a new row, not a change notice.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Game;
using Selsatro.Launcher.Net;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

public static class Clip
{
    /// <summary>Copy to the clipboard, tolerating it being busy: another program may be
    /// holding it, and a throw here would reach the dispatcher. The failure is only logged.</summary>
    public static void Set(string text)
    {
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.COMException ex) { Log.Warn("clipboard busy", ex); }
    }
}

public static class TimeText
{
    /// <summary>"2 دقیقه پیش" - relative times in the two languages, and tehran clock time.</summary>
    public static string Ago(DateTimeOffset at)
    {
        var (key, minutes) = SocialRules.Ago(DateTimeOffset.UtcNow - at);
        // When minutes is 0 the key is used without a number to fill in.
        return minutes != 0 ? Loc.F(key, minutes) : Loc.T(key);
    }

    public static string Clock(DateTimeOffset at) =>
        Loc.Digits(Loc.InTehran(at).ToString("HH:mm"));
}

/// <summary>
/// A friend on the roster.
/// </summary>
public sealed partial class FriendRow : ObservableObject
{
    public FriendRow(FriendView view)
    {
        View = view;
    }

    /// <summary>
    /// Fixed for the row's lifetime, and the properties derived from it raise no change notices.
    /// </summary>
    public FriendView View { get; }

    public Guid Id => View.Person.Id;
    public string Name => View.Person.Name;
    public string? AvatarUrl => View.Person.Avatar;
    public string Initial => SocialRules.Initial(Name);
    public string? SteamId => View.Person.SteamId64;

    public bool InGame => View.Presence.State == "game";
    /// <summary>
    /// True for every state except "off", including "game", "site" and any other value.
    /// </summary>
    public bool Online => View.Presence.State != "off";
    /// <summary>
    /// Decided by SocialRules from presence alone, so an online friend may still be unjoinable.
    /// </summary>
    public bool CanJoin => SocialRules.CanJoin(View.Presence);

    public int Unread => View.Unread;
    public string UnreadText => Loc.N(View.Unread, "#,0");

    /// <summary>"In game – server, map" / "on the site" / "offline – since 3 minutes ago".</summary>
    public string Status => View.Presence.State switch
    {
        "game" => View.Presence.Map is { Length: > 0 } map
            ? Loc.F("Fr.State.gameMap", View.Presence.ServerName ?? "", map)
            : Loc.F("Fr.State.game", View.Presence.ServerName ?? ""),
        "site" => Loc.T("Fr.State.site"),
        _ => View.Presence.LastSeenAt is { } seen
            ? Loc.F("Fr.State.offSince", TimeText.Ago(seen))
            : Loc.T("Fr.State.off"),
    };

    /// <summary>
    /// The only observable state on the row, kept apart from View.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

/// <summary>Someone wants to be friends.</summary>
public sealed class RequestRow
{
    public RequestRow(RequestView view)
    {
        View = view;
    }

    public RequestView View { get; }
    public Guid Id => View.Person.Id;
    public string Name => View.Person.Name;
    public string? AvatarUrl => View.Person.Avatar;
    public string Initial => SocialRules.Initial(Name);
}
