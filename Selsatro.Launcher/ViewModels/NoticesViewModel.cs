/*
 * Keeps a notice panel's list and paging state, and turns each notice into a title and optional
 * body for display. `LoadAsync` and `AnnounceAsync` both pull the whole list and pass it to
 * `Fill`, which rebuilds the rendered rows and calls `ShowPage` to cut out the current twelve-row
 * page. `AnnounceAsync` shares the `_seen` id set with `Fill` to decide which notices are new
 * enough to announce. `OpenAsync` and `MarkAllAsync` report reads to the server, reload, and then
 * refresh the badges. `LoadDemo` fills the same state with sample rows and sets the demo flag,
 * which makes the panel count as available.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

public sealed partial class NoticesViewModel : ObservableObject
{
    private MainViewModel _main;

    public NoticesViewModel(MainViewModel main) => _main = main;

    public ObservableCollection<NoticeRow> Items { get; } = [];
    /// <summary>
    /// Ids of notices treated as already announced; `Fill` adds every read notice, and
    /// `AnnounceAsync` passes the set to `SocialRules.Fresh`.
    /// </summary>
    private readonly HashSet<Guid> _seen = [];
    /// <summary>
    /// Stays true until the first successful `AnnounceAsync` pull, which then only fills the list.
    /// </summary>
    private bool _first = true;

    [ObservableProperty] private bool _loading;
    [ObservableProperty] private bool _failed;

    // The panel pages twelve at a time over a list kept whole.
    private const int PerPage = 12;
    [ObservableProperty] private int _page = 1;
    private List<NoticeRow> _all = [];
    private bool _demo;

    /// <summary>
    /// The panel counts as available in demo mode even without a social client, so sample rows can
    /// show.
    /// </summary>
    public bool Available => _demo || _main.Services.Social is not null;
    public bool Empty => Available && !Loading && _all.Count == 0;

    public bool AnyUnread => _all.Any(i => i.Unread);

    /// <summary>
    /// Ceiling division that never drops below one page, for example 25 rows gives (25+11)/12 = 3
    /// pages and 0 rows gives 1.
    /// </summary>
    public int Pages => Math.Max(1, (_all.Count + PerPage - 1) / PerPage);
    public bool HasPages => _all.Count > PerPage;
    public bool CanPrev => Page > 1;
    public bool CanNext => Page < Pages;
    public string PageText => Loc.F("N.Page", Page, Pages, _all.Count);

    partial void OnPageChanged(int value) => ShowPage();

    private void ShowPage()
    {
        // Brings `Page` back into range after the list shrinks; with 3 pages and `Page` at 5 it
        // becomes 3, and `OnPageChanged` re-enters this method once with a value that is already
        // in range.
        Page = Math.Clamp(Page, 1, Pages);
        Items.Clear();
        foreach (var item in _all.Skip((Page - 1) * PerPage).Take(PerPage))
            Items.Add(item);
        // These values depend on `_all` and `Page` but are computed properties, so they are raised
        // by hand after every rebuild.
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(CanPrev));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(Empty));
    }

    [RelayCommand] private void PrevPage() => Page = Math.Max(1, Page - 1);
    [RelayCommand] private void NextPage() => Page = Math.Min(Pages, Page + 1);

    // No account: sample rows, the ticket one carrying the link it would have opened.
    public void LoadDemo()
    {
        _demo = true;
        var now = DateTimeOffset.UtcNow;
        // Builds a sample notice dated `minutesAgo` before now; only the ticket kind gets a site
        // path as its link.
        NoticeItem N(string kind, Dictionary<string, string> data, int minutesAgo, bool read)
            => new(Guid.NewGuid(), kind, data, kind == "TicketAnswered" ? "/support/tickets" : null,
                now.AddMinutes(-minutesAgo), read);
        _all = [];
        foreach (var item in new[]
        {
            N("ServerQueueTurn", new() { ["server"] = "Public 1" }, 1, false),
            N("PremiumActivated", new() { ["level"] = "3", ["days"] = "30", ["endsAt"] = now.AddDays(30).ToString("O") }, 25, false),
            N("TicketAnswered", new() { ["number"] = "1042" }, 300, true),
            N("Punished", new() { ["type"] = "Warn", ["reason"] = "فحاشی توی چت", ["until"] = "" }, 2000, true),
        })
        {
            var (title, body) = NoticeTexts.For(item);
            _all.Add(new NoticeRow(item, title, body));
        }
        ShowPage();
        OnPropertyChanged(nameof(Available));
        OnPropertyChanged(nameof(AnyUnread));
        // The badge matches the two unread rows among the samples.
        _main.NoticeBadge = 2;
    }

    public async Task LoadAsync()
    {
        var social = _main.Services.Social;
        if (social is null) return;
        // The spinner shows only while nothing is listed yet, so a refresh leaves the current rows
        // on screen.
        Loading = _all.Count == 0;
        var result = await social.NoticesAsync();
        Loading = false;
        // Failure is reported only when the pull gave no list and there is nothing older to show;
        // otherwise the old rows stay.
        Failed = result.Value is null && _all.Count == 0;
        if (result.Value is { } list) Fill(list);
        OnPropertyChanged(nameof(Empty));
    }

    private void Fill(NoticeList list)
    {
        // The list is replaced as a whole, so rows for notices the server no longer returns
        // disappear.
        _all = [];
        foreach (var n in list.Items)
        {
            var (title, body) = NoticeTexts.For(n);
            _all.Add(new NoticeRow(n, title, body));
        }
        // Notices already read count as seen.
        foreach (var n in list.Items.Where(n => n.Read)) _seen.Add(n.Id);
        ShowPage();
        OnPropertyChanged(nameof(AnyUnread));
    }

    // Watching: fresh notices are announced, the last three at most. The first pull only fills
    // the list — otherwise every start would repeat what was already said.
    public async Task AnnounceAsync()
    {
        var social = _main.Services.Social;
        if (social is null) return;
        var list = (await social.NoticesAsync()).Value;
        if (list is null) return;
        // Fresh notices are worked out before `Fill` runs, because `Fill` adds this pull's read
        // ids to `_seen`.
        var fresh = SocialRules.Fresh(list.Items, _seen);
        if (_first) { _first = false; Fill(list); return; }
        Fill(list);
        // Only the newest three are announced, each both as an in-app toast and, when a balloon
        // handler is set, as a tray balloon.
        foreach (var n in fresh.TakeLast(3))
        {
            var (title, _) = NoticeTexts.For(n);
            // Punishments show as warnings; every other kind shows as success.
            _main.Toast(title, n.Kind == "Punished" ? ToastKind.Bad : ToastKind.Good);
            _main.Services.Balloon?.Invoke(Loc.T("App.Title"), title);
        }
    }

    [RelayCommand]
    private async Task MarkAllAsync()
    {
        var social = _main.Services.Social;
        if (social is null) return;
        // A null id list is passed here, while `OpenAsync` passes a single id.
        await social.NoticesReadAsync(null);
        await LoadAsync();
        await _main.RefreshBadgesAsync();
    }

    // Reading: the notice is marked and, where it names a page, that page opens.
    [RelayCommand]
    private async Task OpenAsync(NoticeRow? row)
    {
        if (row is null || _main.Services.Social is not { } social) return;
        // Only unread rows are reported as read, so opening a read notice makes no read call.
        if (row.Unread) await social.NoticesReadAsync([row.Item.Id]);
        // Only non-empty links that begin with a slash open, as site-relative paths; any other
        // link is ignored.
        if (row.Item.Link is { Length: > 0 } link && link.StartsWith('/')) _main.Services.OpenSite(link);
        // Reloads even when no link opened, so the row's unread state and the badges follow the
        // server.
        await LoadAsync();
        await _main.RefreshBadgesAsync();
    }
}

// One notice, already rendered.
public sealed class NoticeRow(NoticeItem item, string title, string? body)
{
    public NoticeItem Item { get; } = item;
    public string Title { get; } = title;
    public string? Body { get; } = body;
    public bool Unread => !Item.Read;
    /// <summary>
    /// Recomputed on each read, relative to the current time.
    /// </summary>
    public string Time => TimeText.Ago(Item.CreatedAt);
    // What comes as a warning draws eyes to it: a punishment, a new sign-in, an ending Premium, a team left out.
    public bool Warn => Item.Kind is "Punished" or "NewSignIn"
        or "PremiumEnding" or "PremiumEnded" or "TournamentLeftOut";
    public bool HasLink => Item.Link is { Length: > 0 };
}

// What a notice says: a title and, where there is one, a body.
public static class NoticeTexts
{
    public static (string Title, string? Body) For(NoticeItem n)
    {
        // A missing data key reads as an empty string, so every case below can format without null
        // checks.
        string D(string k) => n.Data.TryGetValue(k, out var v) ? v : "";
        // Parses with the invariant culture and gives 0 for a missing or unparsable value; "3"
        // becomes 3.
        double Num(string k) => double.TryParse(D(k), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        // An empty or unparsable date gives an empty string instead of throwing.
        string Date(string k) => DateTimeOffset.TryParse(D(k), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var v) ? Loc.Date(v) : "";
        // Turns an empty text into null, so no empty body is shown.
        static string? Note(string text) => text is { Length: > 0 } ? text : null;
        switch (n.Kind)
        {
            case "Punished":
            {
                var type = Loc.T("Note.Punish." + D("type"));
                // When the lookup returns the key itself, the raw punishment type is shown
                // instead; a Warn with a localized name shows that name.
                var what = type != "Note.Punish." + D("type") ? type : D("type");
                // An empty `until` means the punishment has no end, as the demo's empty `until`
                // shows.
                var until = D("until").Length > 0 ? Loc.F("Note.Punished.until", Date("until")) : Loc.T("Note.Punished.forever");
                // Joins only the non-empty parts, so with no reason the body is just the duration
                // text.
                var body = string.Join(" · ", new[] { D("reason"), until }.Where(s => s.Length > 0));
                return (Loc.F("Note.Punished.t", what), body);
            }
            case "PremiumActivated":
                return (Loc.F("Note.PremiumActivated.t", Num("level"), Num("days")),
                        D("endsAt").Length > 0 ? Loc.F("Note.PremiumActivated.b", Date("endsAt")) : null);
            case "PremiumEnding":
                return (Loc.F("Note.PremiumEnding.t", Num("days")), Loc.T("Note.PremiumEnding.b"));
            case "PremiumEnded":
                return (Loc.T("Note.PremiumEnded.t"), Loc.T("Note.PremiumEnded.b"));
            case "TicketAnswered":
                return (Loc.F("Note.TicketAnswered.t", Loc.Digits(D("number"))), null);
            case "NewSignIn":
                // A missing device name shows as a question mark.
                return (Loc.T("Note.NewSignIn.t"), Loc.F("Note.NewSignIn.b", D("device").Length > 0 ? D("device") : "?"));
            case "OrderPaid":
                return (Loc.T("Note.OrderPaid.t"), Note(D("title")));
            case "InviteQualified":
                // Without coins there is no coin total to tell.
                if (Num("coins") <= 0)
                    return (Loc.F("Note.InviteQualified.none", D("name")), Loc.T("Note.InviteQualified.b"));
                return (Loc.F("Note.InviteQualified.t", D("name"), Num("coins")), null);
            case "TournamentInvite":
                return (Loc.F("Note.TournamentInvite.t", D("team")), Loc.F("Note.TournamentInvite.b", D("tournament")));
            case "TournamentMatch":
                return (Loc.F("Note.TournamentMatch.t", D("versus")), D("server").Length > 0 ? Loc.F("Note.TournamentMatch.b", D("server")) : null);
            case "ClanInvite":
                return (Loc.F("Note.ClanInvite.t", D("by"), D("clan")), Loc.T("Note.ClanInvite.b"));
            case "ClanJoined":
                return (Loc.F("Note.ClanJoined.t", D("name"), D("clan")), null);
            case "ClanKicked":
                return (Loc.F("Note.ClanKicked.t", D("clan")), null);
            case "AchievementEarned":
                // A positive count means several achievements grouped into one notice; otherwise
                // the single achievement is named by family and tier keys.
                return Num("count") > 0
                    ? (Loc.F("Note.AchievementEarned.many", (int)Num("count")), Loc.T("Note.AchievementEarned.bmany"))
                    : (Loc.F("Note.AchievementEarned.t", Loc.T("Ach." + D("family")), Loc.T("Ach.tier." + D("tier"))), Loc.T("Note.AchievementEarned.b"));
            case "ServerQueueTurn":
                return (Loc.F("Note.ServerQueueTurn.t", D("server")), Loc.T("Note.ServerQueueTurn.b"));
            case "TournamentCheckIn":
                return (Loc.F("Note.TournamentCheckIn.t", D("tournament")),
                        Num("missing") > 0 ? Loc.F("Note.TournamentCheckIn.missing", D("team"), Num("missing")) : Loc.F("Note.TournamentCheckIn.b", D("team")));
            case "TournamentLeftOut":
                // The reason "players" has its own explanation; any other reason gets the general
                // one.
                return (Loc.F("Note.TournamentLeftOut.t", D("team"), D("tournament")), Loc.T(D("why") == "players" ? "Note.TournamentLeftOut.players" : "Note.TournamentLeftOut.b"));
            case "TournamentPrize":
                return (Loc.F("Note.TournamentPrize.t", D("tournament"), Num("place")), D("prize").Length > 0 ? Loc.F("Note.TournamentPrize.b", D("prize")) : null);
            case "InviteWelcome":
                return (Loc.F("Note.InviteWelcome.t", Num("coins")), Loc.T("Note.InviteWelcome.b"));
            // Unknown kinds still get a generic title, so a new server kind never breaks the list.
            default:
                return (Loc.T("Note.Other"), null);
        }
    }
}
