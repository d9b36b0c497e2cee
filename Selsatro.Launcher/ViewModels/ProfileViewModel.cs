/*
 * Loads the signed-in player's profile through the main view model's data service and turns it
 * into bindable text and collections for the profile page. LoadAsync fetches the profile, keeps
 * the last good copy in _profile, and then calls Relabel, which rebuilds every label and refills the
 * Stats, History and Maps collections from that copy. The commands copy the player id, open the
 * site or the store, or pass sign-out on to the preferences view model, all through the shared
 * MainViewModel.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Game;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

public sealed partial class ProfileViewModel : ObservableObject
{
    // سازندهٔ ساختار حساب، نمودار و نقشه‌های کاربر فعال؛ حالت بارگذاری و خطا را جدا نگه می‌دارد.
    public ProfileViewModel(MainViewModel main)
    {
        _main              = main;
        _name              = "";
        _steamId           = "";
        _initial           = "";
        _rankName          = "";
        _toNext            = "";
        _position          = "";
        _premium           = "";
        _xpTotal           = "";
        Stats             = [];
        History           = [];
        Maps              = [];
    }

    /// <summary>
    /// This is the shared hub: it supplies the current SteamId and the data service, and receives
    /// the loaded player, toasts and the backdrop update.
    /// </summary>
    private MainViewModel _main;

    [ObservableProperty] private bool _loading;

    [ObservableProperty] private bool _failed;
    [ObservableProperty] private bool _hasStats;
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _steamId;

    [ObservableProperty]
    private string _initial;

    [ObservableProperty]
    private string? _avatarUrl;

    [ObservableProperty]
    private int _rankIndex;

    [ObservableProperty]
    private string _rankName;

    [ObservableProperty]
    private string _toNext;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _position;

    [ObservableProperty]
    private string _premium;

    [ObservableProperty]
    private bool _hasPremium;

    [ObservableProperty]
    private string _xpTotal;

    /// <summary>
    /// This holds the last successfully loaded profile. A failed reload does not clear it, so the
    /// page keeps showing the older data.
    /// </summary>
    private PlayerProfile? _profile;

    /// <summary>لقب نقشهٔ پرکاربرِ کارکرد؛ نبودِ داده دادهٔ ساختگی نمی‌سازد.</summary>
    public string? TopMap =>
        _profile?.Maps?.OrderByDescending(m => m.Rounds)
            .FirstOrDefault()?.Map;

    public ObservableCollection<StatCard> Stats     { get; }

    public ObservableCollection<DayBar>   History { get; }

    public ObservableCollection<MapLine>  Maps    { get; }

    public async Task LoadAsync()
    {
        var id = _main.SteamId;

        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        // The spinner only appears on the first load, when there is nothing to show yet. Later
        // refreshes update the page silently.
        Loading = _profile is null;

        var r   = await _main.Services.Data.ProfileAsync(id);
        Loading = false;
        // Failure is flagged only when the request returned nothing and no earlier profile exists.
        Failed  = r.Value is null && _profile is null;

        if (r.Value is null)
        {
            return;
        }

        _profile = r.Value;
        _main.SetPlayer(_profile);
        Relabel();
        // TopMap is computed from _profile and has no generated notifier, so it must be raised by hand
        // after _profile changes.
        OnPropertyChanged(nameof(TopMap));
        _main.OnBackdrop();
    }

    /// <summary>سربرگ، درجه و آمار را از نسخهٔ فعلی نمایندهٔ پروفایل بازسازی می‌کند.</summary>
    public void Relabel()
    {
        var p = _profile;
        if (p is null)
        {
            return;
        }

        Name      = p.Name;
        SteamId   = p.SteamId64;
        // An empty name falls back to "?" so the avatar placeholder always has a character.
        Initial   = p.Name.Length > 0 ? p.Name[..1].ToUpperInvariant() : "?";
        // When the new profile has no avatar, the previous URL is kept.
        AvatarUrl = p.Avatar ?? AvatarUrl;

        RankIndex = p.Rank.Index;
        RankName  = p.Rank.Name;
        // XP is clamped to int.MaxValue before the cast, so very large totals cannot wrap
        // negative.
        Progress  = Ranks.Progress((int)Math.Min(int.MaxValue, p.Rank.Xp));
        // The "to next rank" text needs both the remaining amount and the next rank. If either is
        // missing, the top-rank text is shown instead.
        ToNext    = p.Rank.ToNext is { } n && p.Rank.Next is { } next
            ? Loc.F("Rank.ToNext", n, next)
            : Loc.T("Rank.Top");

        XpTotal  = Loc.F("Profile.Xp", p.Rank.Xp);
        Position = p.Rank.Position is { } pos
            ? Loc.F("Rank.Position",
                    Loc.Fa ? Ordinals.Persian(pos) ?? Loc.N(pos) + "ام" : pos)
            : "";

        // A missing premium or a level of 0 hides the badge and leaves the text empty.
        HasPremium = p.Premium is { Level: > 0 };
        Premium    = p.Premium is { Level: > 0 and var lvl }
            ? Loc.F("Premium.Level", lvl)
            : "";

        Stats.Clear();
        HasStats = p.Stats is not null;

        if (p.Stats is { } s)
        {
            // With zero deaths, K/D shows the kill count. For example, 12 kills and 0 deaths gives
            // 12.00, while 12 kills and 5 deaths gives 2.40.
            Stats.Add(new StatCard(
                          Loc.N(s.Deaths == 0 ? s.Kills : (double)s.Kills / s.Deaths, "0.00"),
                          Loc.T("Kd")));

            Stats.Add(new StatCard(
                          Loc.Digits($"{(s.Kills == 0 ? 0 : s.Headshots * 100 / s.Kills)}%"),
                          Loc.T("Hs")));

            Stats.Add(new StatCard(Loc.N(s.Kills), Loc.T("Kills")));
            Stats.Add(new StatCard(Loc.N(s.Mvps), Loc.T("Mvps")));
            Stats.Add(new StatCard(Loc.N(s.RoundsWon), Loc.T("RoundsWon")));
        }

        History.Clear();

        if (p.History is { Count: > 0 } h)
        {
            // Bars are scaled to the best day, so days of 50 and 200 XP give 0.25 and 1.0. The
            // floor of 1 avoids dividing by zero when every day is 0.
            var max = Math.Max(1, h.Max(d => d.Xp));

            foreach (var d in h)
            {
                // Dates are parsed as UTC, and a day that fails to parse is shown as its raw
                // string.
                var lbl = DateTimeOffset.TryParse(d.Day, CultureInfo.InvariantCulture,
                                                  DateTimeStyles.AssumeUniversal,
                                                  out var at)
                    ? Loc.Date(at)
                    : d.Day;

                History.Add(new DayBar((double)d.Xp / max, lbl + " · " + Loc.N(d.Xp) + " XP"));
            }
        }

        Maps.Clear();

        // Only the five maps with the most rounds are listed. A null map list yields no rows.
        foreach (var m in (p.Maps ?? []).OrderByDescending(m => m.Rounds).Take(5))
        {
            var info = Game.Maps.Info(m.Map);
            Maps.Add(new MapLine(
                         m.Map,
                         Loc.Fa ? info.Fa : m.Map,
                         Loc.N(m.Kills),
                         Loc.N(m.Deaths == 0 ? m.Kills : (double)m.Kills / m.Deaths, "0.00"),
                         Loc.Digits($"{(m.Rounds == 0 ? 0 : m.RoundsWon * 100 / m.Rounds)}%")));
        }
    }

    [RelayCommand]
    private void CopySteamId()
    {
        Clip.Set(SteamId);
        _main.Toast(Loc.T("Copied"), ToastKind.Good);
    }

    [RelayCommand]
    private void OpenSite()
    {
        // Before a profile loads, SteamId is empty, so the path ends at "/players/".
        _main.Services.OpenSite("/players/" + SteamId);
    }

    [RelayCommand]
    private void OpenStore()
    {
        _main.Services.OpenSite("/store");
    }

    [RelayCommand]
    private void SignOut()
    {
        _main.Prefs.SignOutCommand.Execute(null);
    }
}
