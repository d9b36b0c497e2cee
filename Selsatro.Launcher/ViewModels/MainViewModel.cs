/*
 * Drives the launcher's main window. It keeps one ServerRow per server id, so list polls and ping
 * rounds update rows in place, and shows them through a filtered, sorted collection view.
 * StartAsync resumes the account and hands off to EnterAsync, which loads the list and starts the
 * list, ping and game-watch timers. EnterAsync also launches the presence, anti-cheat, avatar and
 * badge loops on one shared token that Stop cancels. Every list or ping pass ends in Pick, which
 * recomputes the best, last-played and favorite rows and the type cards. Update and news loops
 * share the single Dialog slot.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Net;
using Selsatro.Launcher.Ui;
using Selsatro.Launcher.Game;

namespace Selsatro.Launcher.ViewModels;

/// <summary>
/// The whole UI's view-model: which page, which server row is which view-model
/// (rows are reused so a ping update never rebuilds the list), the ping schedule and
/// the poll. Everything here runs on the UI thread.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Latest ping samples per server id. PingAsync fills it, and the rows, Pick and PingOf read
    /// their stats from it.
    /// </summary>
    private readonly PingBook _pings = new();
    /// <summary>
    /// Maps a server id to its row. A row is created the first time its id appears in a list reply
    /// and is only updated after that, so selections and bindings keep pointing at the same object.
    /// </summary>
    private readonly Dictionary<Guid, ServerRow> _rows = [];
    /// <summary>
    /// Polls the server list every 10 s through Guarded, so a failed pass is logged and the rows
    /// keep their last data.
    /// </summary>
    private readonly DispatcherTimer _listTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer _pingTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Every 5 s checks whether the game process is up and feeds GameRunning, which relabels the
    /// rows.
    /// </summary>
    private readonly DispatcherTimer _gameTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Started only when StartAsync resumed the account offline. Every 30 s it retries the session
    /// refresh, and it stops itself once the refresh succeeds.
    /// </summary>
    private readonly DispatcherTimer _offlineTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// One token shared by the presence, top-map, anti-cheat, avatar and badge loops started in
    /// EnterAsync. Cancelling it in Stop, or in a later EnterAsync, ends them together.
    /// </summary>
    private CancellationTokenSource? _presence;
    /// <summary>
    /// The name from the last profile read. Once set, it overrides the account's name in
    /// OnAccountChanged.
    /// </summary>
    private string? _profileName;
    /// <summary>
    /// Stored even outside the main screen, so OnPageChanged can keep the live pages inactive while
    /// paused.
    /// </summary>
    private bool _paused;

    /// <summary>
    /// The view wraps Servers itself, so filter and sort apply without copying the list. ApplySort
    /// runs here because OnSortChanged never fires for the default Sort value. Timer ticks and
    /// events are wired here, but no timer starts until EnterAsync or the offline path in
    /// StartAsync.
    /// </summary>
    public MainViewModel(AppServices services)
    {
        Services = services;
        ServersView = CollectionViewSource.GetDefaultView(Servers);
        ServersView.Filter = o => o is ServerRow r && Matches(r);
        ApplySort();
        SignIn = new SignInViewModel(this);
        Detail = new ServerDetailViewModel(this);
        Profile = new ProfileViewModel(this);
        Trouble = new TroubleshootViewModel(this);
        Prefs = new SettingsViewModel(this);
        Help = new HelpViewModel(this);
        Queue = new QueueViewModel(this);
        Friends = new FriendsViewModel(this);
        Notices = new NoticesViewModel(this);

        // Both async handlers go through Guarded, so a throw is logged instead of escaping an
        // async void event handler.
        _listTimer.Tick += async (_, _) => await Guarded(RefreshAsync);
        _pingTimer.Tick += async (_, _) => await Guarded(PingAsync);
        _gameTimer.Tick += (_, _) => GameRunning = SteamGame.Cs2Running();
        _offlineTimer.Tick += async (_, _) => await RetryOfflineAsync();
        Loc.Changed += (_, _) => Relabel();
        // A heartbeat reply can block this version or wake the update loop.
        if (Services.Presence is { } pr)
            pr.Answered += (_, reply) => OnHeartbeat(reply);
        if (Services.Auth is { } a)
            a.Changed += (_, _) => OnAccountChanged();
        // when the anti-cheat state moves, servers we refused may be open now - ask now
        Services.AntiCheat.Changed += (_, _) =>
        {
            // The relabel is queued on the application dispatcher because the chip, banner and
            // AcFixes are bound to the view.
            Application.Current.Dispatcher.BeginInvoke(new Action(RelabelAntiCheat));
            Services.Presence?.Poke();
        };
    }

    public AppServices Services { get; }
    public ObservableCollection<ServerRow> Servers { get; } = [];
    public ObservableCollection<ServerRow> Favorites { get; } = [];
    public ObservableCollection<TypeCard> Types { get; } = [];
    public ObservableCollection<Toast> Toasts { get; } = [];

    public SignInViewModel SignIn { get; }
    public ServerDetailViewModel Detail { get; }
    public ProfileViewModel Profile { get; }
    public TroubleshootViewModel Trouble { get; }
    public HelpViewModel Help { get; }
    public SettingsViewModel Prefs { get; }
    public QueueViewModel Queue { get; }
    public FriendsViewModel Friends { get; }
    public NoticesViewModel Notices { get; }

    public bool IsDemo => Services.IsDemo;
    /// <summary>
    /// True only for a local build that is not running on demo data.
    /// </summary>
    public bool IsLocal => BuildInfo.IsLocal && !Services.IsDemo;
    public ICollectionView ServersView { get; }
    /// <summary>
    /// The first character of the name, upper-cased invariantly, or '?' while the name is still
    /// empty. OnPlayerNameChanged raises its change.
    /// </summary>
    public string PlayerInitial => PlayerName.Length > 0 ? PlayerName[..1].ToUpperInvariant() : "?";
    public string VersionText => Loc.F("Version", AppVersion.Text);
    /// <summary>
    /// The title key is built from the page name; for example, Page.Servers reads "Nav.Servers".
    /// </summary>
    public string PageTitle => Loc.T($"Nav.{Page}");

    // the live background sits on a server (the selected one, else the best) - and on the
    // top map you play once you open Profile
    public ServerRow? Backdrop => Page == Page.Home ? Best : Selected ?? Best;
    /// <summary>
    /// Outside the main screen the map is always the fixed fallback. On Profile it is the player's
    /// top map, else the best server's map. Elsewhere it is the backdrop row's map, else the
    /// fallback.
    /// </summary>
    public string BackdropMap => Mode == AppMode.Main
        ? (Page == Page.Profile ? Profile.TopMap ?? Best?.Map : Backdrop?.Map ?? "de_mirage")
        : "de_mirage";

    /// <summary>
    /// Called whenever Mode, Page, Best or Selected changes, since both backdrop values derive from
    /// them.
    /// </summary>
    internal void OnBackdrop()
    {
        OnPropertyChanged(nameof(Backdrop));
        OnPropertyChanged(nameof(BackdropMap));
    }

    /// <summary>
    /// The update, news and signature loops start before sign-in, so they also run behind the
    /// sign-in screen. A failed resume leaves the app on sign-in with no timers running. An offline
    /// resume still enters the app and also starts the 30 s retry.
    /// </summary>
    public async Task StartAsync()
    {
        if (Services.Updates is { } updates)
            _ = CheckUpdatesAsync(updates);
        // Demo mode gets no news. The loop takes the presence token if one already exists;
        // otherwise it gets default, which never cancels.
        if (Services.News is { } news && !Services.IsDemo)
            _ = WatchNewsAsync(news, _presence?.Token ?? default);
        // the live signature list - it changes without a launcher release
        if (Services.Signatures is { } feed)
            _ = FeedLoopAsync(feed);
        if (Services.IsDemo)
        {
            Friends.LoadDemo();
            Notices.LoadDemo();
            await EnterAsync();
            return;
        }
        var (signedIn, offline) = await Services.Auth.ResumeAsync();
        if (!signedIn)
        {
            Mode = AppMode.SignIn;
            return;
        }
        Offline = offline;
        if (offline)
            _offlineTimer.Start();
        await EnterAsync();
    }

    /// <summary>
    /// Never returns. The first refresh waits 20 s, then one runs every SignatureFeedService.Every;
    /// a failure is only logged, so the next round still happens.
    /// </summary>
    private static async Task FeedLoopAsync(SignatureFeedService feed)
    {
        await Task.Delay(TimeSpan.FromSeconds(20));
        while (true)
        {
            try
            {
                await feed.RefreshAsync();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Log.Warn("signature list check failed", e);
            }
            await Task.Delay(SignatureFeedService.Every);
        }
    }

    /// <summary>And from here the app lives: poll, pings, presence, the game watch.</summary>
    public async Task EnterAsync()
    {
        // Mode must be Main before OnAccountChanged, so that with no account on file that call
        // stops the app and returns to sign-in, and entry ends there. The first list arrives
        // before Loaded is set and before the timers start. A failed profile read is logged and
        // does not stop entry.
        Mode = AppMode.Main;
        OnAccountChanged();
        if (Mode != AppMode.Main) return;
        ShowUpdateNotes();
        await RefreshAsync();
        Loaded = true;
        _listTimer.Start();
        _pingTimer.Start();
        _gameTimer.Start();
        await PingAsync();
        try { await Profile.LoadAsync(); } catch (Exception e) { Log.Warn($"profile: {e.GetType().Name}: {e.Message}"); }
        GameRunning = SteamGame.Cs2Running();
        if (Services.Presence is { } presence)
        {
            // A repeated entry cancels the earlier token first, so the earlier loops end before
            // new ones start on a fresh token.
            _presence?.Cancel();
            _presence = new CancellationTokenSource();
            presence.RunAsync(() => Services.Auth?.SignedIn ?? false, _presence.Token);
        }
        // the top-map anthem - off when it is off or the game is up
        if (Services.Mvp is { } mvp)
            mvp.RunAsync(() => Services.Auth?.SignedIn ?? false, SteamGame.Cs2Running, () => Services.Settings, _presence?.Token ?? default);
        // These loops share the presence token. Without a presence service it is default, and
        // their cancellation never fires.
        Services.AntiCheat.RunAsync(_presence?.Token ?? default);
        RelabelAntiCheat();
        AvatarRetryAsync(_presence?.Token ?? default);
        BadgeLoopAsync(_presence?.Token ?? default);
    }

    /// <summary>A freshly-created account can read profile before the avatar is fetched.</summary>
    private async Task AvatarRetryAsync(CancellationToken ct)
    {
        try
        {
            // At most six tries 20 s apart, about two minutes in all. It ends early once AvatarUrl
            // is set, in demo mode, or on cancellation. The second null check skips the read when
            // the avatar arrived during the delay. A failed read is logged, as on entry, and the
            // next try still comes.
            for (var i = 0; i < 6 && AvatarUrl is null && !Services.IsDemo && !ct.IsCancellationRequested; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(20), ct);
                if (AvatarUrl is null)
                    try { await Profile.LoadAsync(); } catch (Exception e) { Log.Warn($"profile: {e.GetType().Name}: {e.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    public bool HasFriendBadge => FriendBadge > 0;
    public bool HasNoticeBadge => NoticeBadge > 0;
    public string FriendBadgeText => Loc.N(FriendBadge);
    public string NoticeBadgeText => Loc.N(NoticeBadge);

    /// <summary>
    /// Counts from the previous pass; -1 means not checked yet.
    /// </summary>
    private int _lastRequests = -1, _lastUnread = -1, _lastNotices = -1;

    /// <summary>
    /// Checks every 30 s while a social service exists. A failed check is logged and the loop
    /// continues; only cancellation ends it.
    /// </summary>
    private async Task BadgeLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && Services.Social is not null)
            {
                try { await RefreshBadgesAsync(); }
                catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
                { Log.Warn("badge check failed", e); }
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Does nothing outside the main screen. Example: 2 requests and 3 unread give a friend badge
    /// of 5. If the next pass sees 3 requests, one friend toast shows. A rise in requests takes
    /// precedence over a rise in messages, so there is at most one toast per pass, and none on the
    /// first pass.
    /// </summary>
    internal async Task RefreshBadgesAsync()
    {
        if (Services.Social is not { } social || Mode != AppMode.Main) return;
        if ((await social.SummaryAsync()).Value is { } sum)
        {
            FriendBadge = sum.Requests + sum.Unread;
            // a fresh request or a new message while the Friends page is not open: say so
            if (_lastRequests >= 0 && Page != Page.Friends)
            {
                if (sum.Requests > _lastRequests) Toast(Loc.T("N.Toast.Friend"));
                else if (sum.Unread > _lastUnread) Toast(Loc.T("N.Toast.Message"));
            }
            _lastRequests = sum.Requests;
            _lastUnread = sum.Unread;
        }
        if ((await social.NoticeSummaryAsync()).Value is { } noticeSum)
        {
            // On the first pass _lastNotices is -1, so any count, zero included, is above it and
            // AnnounceAsync runs. Later passes announce only on a rise, never on a fall.
            NoticeBadge = noticeSum.Unread;
            // new notices since the last check: announce them
            if (noticeSum.Unread != _lastNotices && (noticeSum.Unread > _lastNotices || _lastNotices < 0))
                await Notices.AnnounceAsync();
            _lastNotices = noticeSum.Unread;
        }
    }

    /// <summary>The account page gave us both - no second trip.</summary>
    internal void NoteSocial(FriendsView view)
    {
        // Takes the badge and both baselines from data the Friends page already loaded, so the
        // next poll does not toast for what the user is looking at. Example: 1 incoming request
        // and friends with 2 and 1 unread give 4.
        FriendBadge = view.Incoming.Count + view.Friends.Sum(f => f.Unread);
        _lastRequests = view.Incoming.Count;
        _lastUnread = view.Friends.Sum(f => f.Unread);
    }

    /// <summary>
    /// A listed server goes through Connect, with its state, queue and last-played handling.
    /// Anything else becomes a throwaway PublicServer built from the address. When that has no
    /// Endpoint nothing happens, and this path never queues or records the last server.
    /// </summary>
    internal void ConnectTo(Guid? serverId, string name, string address)
    {
        // a real row has its ping and a reuse of the same one; anyone else builds a throwaway
        if (serverId is { } id && Servers.FirstOrDefault(r => r.Id == id) is { } row)
        {
            Connect(row);
            return;
        }
        if (new PublicServer(serverId ?? Guid.Empty, name, ServerKind.Public, null, 0, null, true, false, address).Endpoint is null)
            return;
        if (!Services.IsDemo)
        {
            switch (SteamGame.Readiness(Services.Settings.SteamFolder, Services.Settings.Cs2Folder))
            {
                case GameReadiness.NoSteam: Toast(Loc.T("Connect.NoSteam"), ToastKind.Bad); return;
                case GameReadiness.NoCs2: Toast(Loc.T("Connect.NoCs2"), ToastKind.Bad); return;
            }
        }
        StartGame(new PublicServer(serverId ?? Guid.Empty, name, ServerKind.Public, null, 0, null, true, false, address), name);
    }

    /// <summary>
    /// Returns whether the launch started. With announce false a success stays silent, but a
    /// failure still toasts. The toast goes through OnUi, so calling this off the UI thread is
    /// handled.
    /// </summary>
    internal bool StartGame(PublicServer server, string name, bool announce = true)
    {
        var ok = SteamGame.Connect(server);
        if (announce || !ok)
            OnUi(() => Toast(ok ? Loc.F("Connect.Started", name) : Loc.T("Connect.Failed"), ok ? ToastKind.Good : ToastKind.Bad));
        return ok;
    }

    /// <summary>
    /// Runs inline when already on the UI thread or when there is no application dispatcher;
    /// otherwise it queues the action asynchronously.
    /// </summary>
    private static void OnUi(Action action)
    {
        var d = Application.Current?.Dispatcher;
        if (d is null || d.CheckAccess()) action();
        else d.BeginInvoke(action);
    }

    /// <summary>The banner and every chip follow the client's own answer.</summary>
    private void RelabelAntiCheat()
    {
        // The Public verdict drives the banner. The chip picks, in order: not installed, no status
        // yet, blocked with its first reason, error, and otherwise ready.
        var ac = Services.AntiCheat;
        AcInstalled = ac.Installed;
        var publicVerdict = ac.For(global::Selsatro.AntiCheat.ServerKind.Public);
        var mixVerdict = ac.For(global::Selsatro.AntiCheat.ServerKind.Mix);
        AcBlocks = publicVerdict.State == global::Selsatro.AntiCheat.VerdictState.Blocked;
        AcIntro = Loc.T(publicVerdict.State == global::Selsatro.AntiCheat.VerdictState.Blocked ? "Ac.BlockedNeeds" : "Ac.MixNeeds");
        AcChip = Loc.F("Ac.Chip.Prefix", !ac.Installed ? Loc.T("Ac.State.not_installed") : ac.Status is null ? Loc.T("Ac.State.starting")
            : publicVerdict.State == global::Selsatro.AntiCheat.VerdictState.Blocked ? Loc.T("Ac.Reason." + publicVerdict.Reasons[0])
            : publicVerdict.State == global::Selsatro.AntiCheat.VerdictState.Error ? Loc.T("Ac.State.error") : Loc.T("Ac.State.ready"));
        AcFixes.Clear();
        // Merges the Public reasons, Mix reasons and Public advice without ordinal duplicates, and
        // flags each entry that is a Public blocking reason.
        foreach (var cause in publicVerdict.Reasons.Concat(mixVerdict.Reasons).Concat(publicVerdict.Advice).Distinct(StringComparer.Ordinal))
            AcFixes.Add(new AcFix(Loc.T("Ac.Reason." + cause), Loc.T("Ac.Fix." + cause), publicVerdict.Reasons.Contains(cause)));
        // a join button that had "do this first" turns into "play" the moment that is no longer true
        foreach (var r in Servers)
            r.Update(r.Server, r.Players);
    }

    /// <summary>
    /// Maps launcher kinds to the anti-cheat's kinds; Duel and any other kind are judged as Public.
    /// </summary>
    internal bool AcBlocksKind(ServerKind kind) => Services.AntiCheat.For(kind switch
    {
        ServerKind.Mix => global::Selsatro.AntiCheat.ServerKind.Mix,
        ServerKind.Awp => global::Selsatro.AntiCheat.ServerKind.Awp,
        ServerKind.Fun => global::Selsatro.AntiCheat.ServerKind.Fun,
        _ => global::Selsatro.AntiCheat.ServerKind.Public,
    }).State == global::Selsatro.AntiCheat.VerdictState.Blocked;

    /// <summary>
    /// Runs forever. A newly staged update is announced once, guarded by UpdateReady. After each
    /// pass it sleeps until a heartbeat releases _updatePoke or the wait times out: 5 minutes while
    /// the service reports Downloading, otherwise UpdateService.Every.
    /// </summary>
    private async Task CheckUpdatesAsync(UpdateService updates)
    {
        while (true)
        {
            try
            {
                if (await updates.CheckAsync() == UpdateState.Ready && !UpdateReady)
                {
                    UpdateReady = true;
                    AnnounceUpdate(updates.Manifest);
                }
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Log.Warn("update check failed", e);
            }
            // if presence had just learned the minimum from a heartbeat, obey it now
            if (updates.Manifest is { } m && AppVersion.Blocked(AppVersion.Current, m.MinVersion))
                Mode = AppMode.Blocked;
            // a blocked client cannot wait for the click - once nothing is running it
            // downloads, installs on its next exit and comes back
            if (Mode == AppMode.Blocked && UpdateReady && !GameRunning)
                InstallUpdateCommand.Execute(null);
            await _updatePoke.WaitAsync(updates.State == UpdateState.Downloading ? TimeSpan.FromMinutes(5) : UpdateService.Every);
        }
    }

    /// <summary>
    /// Maximum count of one, so any number of heartbeat requests leave at most one pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim _updatePoke = new(0, 1);

    /// <summary>
    /// The popup shows up to six lines of notes in the current language. It compares the current
    /// version with the manifest's, parsed to three parts or kept as raw text when parsing fails.
    /// Confirming runs InstallUpdate, which raises UpdateRequested.
    /// </summary>
    private void AnnounceUpdate(UpdateManifest? manifest)
    {
        // no dialog over another one, a running game or a screen that is not the main one
        if (manifest is null || Mode != AppMode.Main || Dialog is not null || GameRunning)
        {
            Toast(Loc.T("Update.Ready"), ToastKind.Good);
            return;
        }
        var notes = NewsRules.Lines(Loc.Fa ? manifest.Notes?.Fa : manifest.Notes?.En, 6);
        var version = AppVersion.Parse(manifest.Version)?.ToString(3) ?? manifest.Version;
        Dialog = new Dialog(
            Loc.T("Update.Popup.Title"),
            Loc.T("Update.Popup.Text"),
            Loc.T("Update.InstallNow"),
            () => InstallUpdateCommand.Execute(null),
            DialogKind.Update,
            Loc.T("Update.Later"),
            AppVersion.Current.ToString(3) + " → " + version,
            notes);
    }

    /// <summary>
    /// What is new in this build, left by the launcher that installed it: shown once, the first
    /// time the main screen comes up with no dialog open. Demo mode leaves it for the real one.
    /// </summary>
    private void ShowUpdateNotes()
    {
        if (Services.IsDemo || Mode != AppMode.Main || Dialog is not null || UpdateNotesStore.Take() is not { } notes)
            return;
        Dialog = new Dialog(
            Loc.T("Update.Notes.Title"),
            "",
            Loc.T("Dialog.Close"),
            () => { },
            DialogKind.Update,
            null,
            AppVersion.Text,
            NewsRules.Lines(Loc.Fa ? notes.Fa : notes.En, 6));
    }

    /// <summary>
    /// Checks every 20 minutes. An item is shown only on the main screen with no dialog open and no
    /// game running. While LastNewsAt is already set, an item that cannot be shown now is not
    /// remembered, so a later pass offers it again.
    /// </summary>
    private async Task WatchNewsAsync(NewsService news, CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                if ((await news.LatestAsync(stop)).Value is { } list && list.Items.Count > 0)
                {
                    var newest = NewsRules.Newest(list.Items);
                    var item = NewsRules.ToAnnounce(list.Items, Services.Settings.LastNewsAt);
                    if (item is not null && Mode == AppMode.Main && Dialog is null && !GameRunning)
                    {
                        ShowNews(item);
                        RememberNews(newest);
                    }
                    // the first look only learns where the list stands
                    else if (Services.Settings.LastNewsAt is null)
                        RememberNews(newest);
                }
                await Task.Delay(TimeSpan.FromMinutes(20), stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Skips the save when there is no date or the date is unchanged. Settings are replaced as a
    /// new record and then written with Save.
    /// </summary>
    private void RememberNews(DateTimeOffset? at)
    {
        if (at is null || at == Services.Settings.LastNewsAt) return;
        Services.Settings = Services.Settings with { LastNewsAt = at };
        Services.Save();
    }

    private void ShowNews(NewsItem item)
    {
        // Title and summary follow the interface language, and a missing summary shows as empty
        // text. Read opens the item's site page, with the slug escaped for use in the path.
        var summary = item.SummaryFor(Loc.Fa) ?? "";
        Dialog = new Dialog(
            item.TitleFor(Loc.Fa),
            summary,
            Loc.T("News.Read"),
            () => Services.OpenSite("/news/" + Uri.EscapeDataString(item.Slug)),
            DialogKind.News,
            Loc.T("Update.Later"),
            Loc.T("News.Badge"),
            null);
    }

    /// <summary>One step of the poll; a network failure keeps every row as it was.</summary>
    private static async Task Guarded(Func<Task> step)
    {
        // Cancellation passes through; any other exception is logged with only its type and
        // message.
        try { await step(); }
        catch (Exception e) when (e is not OperationCanceledException)
        { Log.Warn($"list loop: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// An unknown id gets a new row appended to Servers. Every listed row gets its new data and its
    /// favorite flag from settings, and the view refreshes once after the batch. A reply without
    /// rows leaves every row untouched. Home status and Pick run either way.
    /// </summary>
    private async Task RefreshAsync()
    {
        // the backend found nothing to serve (a deploy, not a dead box) - say that, not "could not reach"
        var result = await Services.Data.ServersAsync();
        // Demo data never drives the offline banner. A 503 marks the site as updating; any other
        // failed reply shows the plain offline text.
        if (!Services.IsDemo)
        {
            _siteUpdating = result.Status == HttpStatusCode.ServiceUnavailable;
            Offline = !result.Ok;
            OfflineText = Loc.T(_siteUpdating ? "Offline.Updating" : "Offline.Banner");
        }
        if (result.Value is { } rows)
        {
            foreach (var item in rows)
            {
                if (!_rows.TryGetValue(item.Server.Id, out var row))
                {
                    row = new ServerRow(this, item.Server);
                    _rows[item.Server.Id] = row;
                    Servers.Add(row);
                }
                row.Update(item.Server, item.Players);
                row.LoadFavorite(Services.Settings.Favorites.Contains(item.Server.Id.ToString()));
            }
            ServersView.Refresh();
        }
        var home = (await Services.Data.HomeAsync()).Value;
        if (home is not null) Status = home.Status;
        Pick();
    }

    [RelayCommand]
    private async Task Retry()
    {
        // List first, so the ping round also covers rows that just appeared.
        await RefreshAsync();
        await PingAsync();
    }

    private async Task RetryOfflineAsync()
    {
        // Only a successful session refresh ends offline mode; a list pass then replaces the stale
        // data.
        if (Services.Auth is null) return;
        if (await Services.Auth.RefreshAsync() is null) return;    // still offline - keep polling
        _offlineTimer.Stop();
        Offline = false;
        await RefreshAsync();
    }

    private async Task PingAsync()
    {
        // Demo pings are each row's stored demo value plus jitter from -3 to +3, since Next
        // excludes its upper bound. An id without a stored value uses 0 as its base.
        if (Services.IsDemo)
        {
            var demoRand = new Random();
            foreach (var row in Servers)
                _pings.Add(row.Id, DemoData.Pings.GetValueOrDefault(row.Id) + demoRand.Next(-3, 4));
        }
        else
        {
            // Only rows with an endpoint are measured.
            var targets = Servers.Where(r => r.Server.Endpoint is not null)
                .Select(r => (r.Id, r.Server.Endpoint!.Value.Host, r.Server.Endpoint.Value.Port))
                .ToList();
            await _pings.MeasureAsync(targets);
        }
        foreach (var row in Servers)
            row.SetPing(_pings.Of(row.Id));
        // Only ping order moves with new samples, so the view re-sorts only when sorting by ping.
        // Pick then re-evaluates the best server.
        if (Sort == ServerSort.Ping)
            ServersView.Refresh();
        Detail.OnPing();
        Pick();
    }

    /// <summary>
    /// Reads the shared PingBook, so other view-models see the same samples as the rows.
    /// </summary>
    public PingStats PingOf(Guid id) => _pings.Of(id);

    private void Relabel()
    {
        OnAccountChanged();
        if (Status is { } home)
            StatusText = Loc.F("Status.Strip", home.PlayersOnline, home.Slots - home.PlayersOnline, home.ServersOnline);
        foreach (var row in Servers) row.Relabel();
        foreach (var card in Types) card.Relabel();
        Profile.Relabel();
        Friends.Relabel();
        Detail.Relabel();
        Queue.Relabel();
        Trouble.Relabel();
        RelabelAntiCheat();
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(PageTitle));
        if (Offline) OfflineText = Loc.T(_siteUpdating ? "Offline.Updating" : "Offline.Banner");
    }

    /// <summary>
    /// Recomputes "our server" (best ping of the real ones, else the foreign pick),
    /// "last played", the favorites strip and each type's live stats.
    /// </summary>
    private void Pick()
    {
        // Recommend.Best ranks the servers by median ping, and the winner is looked up in _rows,
        // which holds every row in Servers. Selected takes Best only while nothing is selected.
        var best = Recommend.Best(Servers.Select(r => r.Server), id => _pings.Of(id).Median);
        Best = best is null ? null : _rows[best.Id];
        Selected ??= Best;
        // The saved id is used only when it parses and its row is still listed. Demo mode falls
        // back to its first AWP row, live mode to none.
        Last = Guid.TryParse(Services.Settings.LastServerId, out var lastId) && _rows.TryGetValue(lastId, out var last)
            ? last
            : Services.IsDemo
                ? Servers.FirstOrDefault(r => r.Server.Type == ServerKind.Awp)
                : null;

        // Rebuilt on every pass, in Servers order.
        Favorites.Clear();
        foreach (var row in Servers.Where(r => r.IsFavorite))
            Favorites.Add(row);

        // Cards are created once, in this fixed order, and reused after that. Each gets the summed
        // players, the server count and the map of its fullest server of that kind. Example: Mix
        // servers with 7 and 3 players give 10 players, a count of 2 and the first one's map.
        foreach (var kind in new[] { ServerKind.Public, ServerKind.Mix, ServerKind.Awp, ServerKind.Duel, ServerKind.Fun })
        {
            var card = Types.FirstOrDefault(t => t.Kind == kind);
            if (card is null)
                Types.Add(card = new TypeCard(this, kind));
            var of = Servers.Where(r => r.Server.Type == kind).ToList();
            card.Players = of.Sum(r => r.Server.Players);
            card.Count = of.Count;
            card.Map = of.OrderByDescending(r => r.Server.Players).FirstOrDefault()?.Map;
            card.Relabel();
        }
    }

    [RelayCommand]
    private void Go(string page)
    {
        // The page name from the view is parsed case-insensitively; an unknown name leaves the
        // page as it is.
        if (Enum.TryParse<Page>(page, true, out var p))
            Page = p;
    }

    [RelayCommand]
    private void Select(ServerRow row) => Selected = row;

    [RelayCommand]
    private void Open(ServerRow row)
    {
        // The detail is loaded before the page switch, and that switch activates live detail
        // updates in OnPageChanged.
        if (row is null) return;
        Selected = row;
        Detail.Show(row);
        Page = Page.Server;
    }

    [RelayCommand]
    private void Back() => Page = Page.Servers;

    [RelayCommand]
    private void SortBy(string sort)
    {
        // Parsed case-insensitively; an unknown name keeps the current sort.
        if (Enum.TryParse<ServerSort>(sort, true, out var s))
            Sort = s;
    }

    /// <summary>
    /// Runs after the row's flag has flipped. The id is removed, then re-added only if the row is
    /// now a favorite, so the stored list never holds duplicates. Only the favorites tab's filter
    /// reads the flag, so only that tab needs a view refresh.
    /// </summary>
    internal void ToggleFavorite(ServerRow row)
    {
        var set = Services.Settings.Favorites.ToList();
        var id = row.Id.ToString();
        set.Remove(id);
        if (row.IsFavorite) set.Add(id);
        Services.Settings = Services.Settings with { Favorites = set };
        Services.Save();
        Pick();
        if (Tab == "fav") ServersView.Refresh();
    }

    private void ApplySort()
    {
        // DeferRefresh turns the clear and both adds into a single refresh. SortGroup always sorts
        // first. Within a group, ping and name sort ascending, and the default sorts players
        // descending.
        using var _ = ServersView.DeferRefresh();
        ServersView.SortDescriptions.Clear();
        ServersView.SortDescriptions.Add(new SortDescription(nameof(ServerRow.SortGroup), ListSortDirection.Ascending));
        ServersView.SortDescriptions.Add(Sort switch
        {
            ServerSort.Ping => new SortDescription(nameof(ServerRow.PingSort), ListSortDirection.Ascending),
            ServerSort.Name => new SortDescription(nameof(ServerRow.Name), ListSortDirection.Ascending),
            _ => new SortDescription(nameof(ServerRow.PlayersSort), ListSortDirection.Descending),
        });
    }

    [RelayCommand]
    private void Download() => Services.OpenSite("/launcher");

    [RelayCommand]
    private void OpenAcGuide() => Services.OpenSite("/news/anticheat-windows-locks");

    [RelayCommand]
    private void CloseDialog() => Dialog = null;

    [RelayCommand]
    private void ConfirmDialog()
    {
        // Dialog is cleared before the callback runs, so a callback that opens a new dialog keeps
        // it.
        var dialog = Dialog;
        Dialog = null;
        dialog?.OnOk();
    }

    /// <summary>The reply to the update dialog - asking nicely is the whole point of it.</summary>
    [RelayCommand]
    private void InstallUpdate()
    {
        // Only raises UpdateRequested; the install itself is left to whatever code subscribes.
        UpdateRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? UpdateRequested;

    /// <summary>A link handed to the app from outside: joins a known server, or just brings the app up.</summary>
    public void HandleLink(string link)
    {
        // Only absolute links on the app's own scheme pass. A connect link carries the server id
        // as its path, and '/<id>' is trimmed to the id. It acts only for a listed server while on
        // the main screen, opening its page and then connecting. An open link needs nothing here;
        // anything else is logged.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != "selsatro")
        {
            Log.Warn("unknown link ignored");
            return;
        }
        if (uri.Host == "connect" && Guid.TryParse(uri.AbsolutePath.Trim('/'), out var id)
            && _rows.TryGetValue(id, out var row) && Mode == AppMode.Main)
        {
            Open(row);
            Connect(row);
            return;
        }
        if (uri.Host != "open")
            Log.Warn("unknown link ignored");
    }

    private void OnHeartbeat(HeartbeatReply reply)
    {
        // Checked on every heartbeat, and once Blocked, OnModeChanged keeps it there. A newer
        // version wakes the update loop only when no wake-up is pending, and the catch covers a
        // release that lands in between.
        if (AppVersion.Blocked(AppVersion.Current, reply.MinVersion))
            Mode = AppMode.Blocked;
        // something newer is out - wake the update check
        if (!UpdateReady && AppVersion.Newer(AppVersion.Current, reply.LatestVersion) && _updatePoke.CurrentCount == 0)
        {
            try { _updatePoke.Release(); } catch (SemaphoreFullException) { }
        }
    }

    private void OnAccountChanged()
    {
        // Demo mode fills everything from the demo profile. A signed-in account keeps the old
        // avatar when it has none, and its premium text is empty below level 1. With no account on
        // the main screen, the loops stop and the app returns to sign-in. Every branch rebuilds
        // the greeting.
        if (Services.IsDemo)
        {
            var p = DemoData.Profile;
            PlayerName = p.Name;
            SteamId = p.SteamId64;
            RankIndex = p.Rank.Index;
            RankName = p.Rank.Name;
            RankProgress = Ranks.Progress((int)p.Rank.Xp);
            PremiumText = Loc.F("Premium.Level", p.Premium.Level);
        }
        else if (Services.Auth?.Account is { } a)
        {
            // the profile's name wins over the account's once it is known
            PlayerName = _profileName ?? a.Name;
            SteamId = a.SteamId64;
            AvatarUrl = a.Avatar ?? AvatarUrl;
            PremiumText = a.Premium is { Level: > 0 } pr ? Loc.F("Premium.Level", pr.Level) : "";
        }
        else if (Mode == AppMode.Main)
        {
            // the account was deleted while the launcher was open - nothing left to sign
            // the heartbeats *with*, and no way in if the launcher is closed now
            Stop();
            Mode = AppMode.SignIn;
            SignIn.Notice = Loc.T("SignIn.Ended");
        }
        Hello = Loc.F("Home.Hello", PlayerName);
    }

    /// <summary>Everything useful an authenticated read just told us, folded in once.</summary>
    internal void SetPlayer(PlayerProfile p)
    {
        // An empty profile name leaves the current name. A non-empty one is also kept in
        // _profileName, so account refreshes do not overwrite it. XP is capped at int.MaxValue
        // before the int cast.
        if (p.Name.Length > 0) PlayerName = _profileName = p.Name;
        AvatarUrl = p.Avatar ?? AvatarUrl;
        Hello = Loc.F("Home.Hello", PlayerName);
        var r = p.Rank;
        RankIndex = r.Index;
        RankName = r.Name;
        RankProgress = Ranks.Progress((int)Math.Min(int.MaxValue, r.Xp));
    }

    /// <summary>
    /// Pauses the polling timers and the live pages, and resumes them with a fresh
    /// list and ping.
    /// </summary>
    public void Pause(bool paused)
    {
        // The flag is stored in every mode, but timers and live pages change only on the main
        // screen. Unpausing runs a list pass and a ping pass right away instead of waiting for the
        // next tick.
        _paused = paused;
        if (Mode != AppMode.Main) return;
        _listTimer.IsEnabled = !paused;
        _pingTimer.IsEnabled = !paused;
        _gameTimer.IsEnabled = !paused;
        Detail.Active = !paused && Page == Page.Server;
        Friends.Activate(!paused && Page == Page.Friends);
        if (!paused)
        {
            _ = RefreshAsync();
            _ = PingAsync();
        }
    }

    public void Stop()
    {
        // Stops the three polling timers and cancels the shared loop token, ending the presence,
        // anti-cheat, avatar and badge loops. It also deactivates the detail page and cancels any
        // queue wait.
        _listTimer.Stop();
        _pingTimer.Stop();
        _gameTimer.Stop();
        _presence?.Cancel();
        Detail.Active = false;
        Queue.Cancel();
    }

    internal void Connect(ServerRow row)
    {
        // Only Live and Full rows can be joined. The last-played id is saved before the queue
        // branch, so a queued server also counts as last played.
        if (row.State is not (RowState.Live or RowState.Full))
            return;
        if (!Services.IsDemo)
        {
            switch (SteamGame.Readiness(Services.Settings.SteamFolder, Services.Settings.Cs2Folder))
            {
                case GameReadiness.NoSteam: Toast(Loc.T("Connect.NoSteam"), ToastKind.Bad); return;
                case GameReadiness.NoCs2: Toast(Loc.T("Connect.NoCs2"), ToastKind.Bad); return;
            }
        }
        Services.Settings = Services.Settings with { LastServerId = row.Id.ToString() };
        Services.Save();
        Last = row;

        // A full server queues instead of launching. If this same server is already queued,
        // nothing happens.
        if (row.State == RowState.Full)
        {
            // one waiting at a time - asking again elsewhere replaces it after a warning
            if (Services.Queue.Active && Services.Queue.Server?.Id != row.Id)
            {
                Dialog = new Dialog(
                    Loc.T("Queue.ReplaceTitle"),
                    Loc.F("Queue.ReplaceText", Services.Queue.Server?.Name ?? "", row.Name),
                    Loc.T("Queue.Replace"),
                    () => Queue.Start(row));
                return;
            }
            // otherwise wait in line for this one
            if (!Services.Queue.Active) Queue.Start(row);
            return;
        }

        // Demo mode only toasts and never launches the game.
        if (Services.IsDemo)
        {
            Toast(Loc.F("Connect.Demo", row.Name), ToastKind.Good);
            return;
        }
        StartGame(row.Server, row.Name);
    }

    public void Toast(string text, ToastKind kind = ToastKind.Info)
    {
        // At most three toasts show, and a fourth drops the oldest. Each toast removes itself
        // after 3.5 s with its own one-shot timer; removing one that was already dropped does
        // nothing.
        var toast = new Toast(text, kind);
        Toasts.Add(toast);
        while (Toasts.Count > 3) Toasts.RemoveAt(0);
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            Toasts.Remove(toast);
        };
        t.Start();
    }

    // ---- filtering & sorting ----------------------------------------------
    private bool Matches(ServerRow r)
    {
        // Tab names map to server kinds, and "fav" maps to the favorite flag. Anything else, such
        // as the default "all", lets every row through.
        var tab = Tab switch
        {
            "public" => r.Server.Type == ServerKind.Public,
            "mix" => r.Server.Type == ServerKind.Mix,
            "awp" => r.Server.Type == ServerKind.Awp,
            "duel" => r.Server.Type == ServerKind.Duel,
            "fun" => r.Server.Type == ServerKind.Fun,
            "fav" => r.IsFavorite,
            _ => true,
        };
        if (!tab) return false;

        // Search is trimmed and matched case-insensitively against the name, both translated map
        // names and the raw map id; an empty search matches every row.
        var search = Search.Trim();
        if (search.Length == 0) return true;
        return r.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
            || r.MapLatin.Contains(search, StringComparison.OrdinalIgnoreCase)
            || Maps.Info(r.Server.Map).Fa.Contains(search, StringComparison.OrdinalIgnoreCase)
            || (r.Server.Map ?? "").Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    [ObservableProperty]
    private AppMode _mode;

    [ObservableProperty]
    private Page _page;

    [ObservableProperty]
    private ServerRow? _best;

    [ObservableProperty]
    private ServerRow? _last;

    [ObservableProperty]
    private ServerRow? _selected;

    [ObservableProperty]
    private string _tab = "all";

    [ObservableProperty]
    private ServerSort _sort;

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private HomeStatus? _status;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private bool _offline;

    [ObservableProperty]
    private string _offlineText = "";

    /// <summary>
    /// The backend answered that it is unavailable - the site is updating, not down,
    /// so the banner says so instead of "could not reach".
    /// </summary>
    private bool _siteUpdating;

    [ObservableProperty]
    private bool _loaded;

    [ObservableProperty]
    private bool _gameRunning;

    [ObservableProperty]
    private Dialog? _dialog;

    [ObservableProperty]
    private bool _updateReady;

    // ---- anti-cheat banner & page ------------------------------------------

    /// <summary>The anti-cheat state in one line.</summary>
    [ObservableProperty]
    private string _acChip = "";

    [ObservableProperty]
    private bool _acBlocks;

    [ObservableProperty]
    private bool _acInstalled;

    [ObservableProperty]
    private string _acIntro = "";

    /// <summary>Every cause no game is possible for right now, with what to do about each.</summary>
    public ObservableCollection<AcFix> AcFixes { get; } = [];

    /// <summary>Once blocked, the app stays on the blocked screen until it updates.</summary>
    private bool _blocked;

    [ObservableProperty]
    private string _playerName = "";

    [ObservableProperty]
    private string _steamId = "";

    [ObservableProperty]
    private int _rankIndex;

    [ObservableProperty]
    private string _rankName = "";

    [ObservableProperty]
    private double _rankProgress;

    [ObservableProperty]
    private string _premiumText = "";

    [ObservableProperty]
    private string _hello = "";

    /// <summary>Steam's own picture of the account - empty falls back to the initial.</summary>
    [ObservableProperty]
    private string? _avatarUrl;

    /// <summary>Friend requests plus unread messages.</summary>
    [ObservableProperty]
    private int _friendBadge;

    /// <summary>Unread notices.</summary>
    [ObservableProperty]
    private int _noticeBadge;

    /// <summary>
    /// Once Blocked is seen, any later mode change is turned back to Blocked. That inner assignment
    /// re-enters this handler with Blocked and refreshes the backdrop, so the outer call returns
    /// early.
    /// </summary>
    partial void OnModeChanged(AppMode value)
    {
        if (value == AppMode.Blocked) _blocked = true;
        else if (_blocked)
        {
            Mode = AppMode.Blocked;  // the screen is unreachable until you update
            return;
        }
        OnBackdrop();
    }

    /// <summary>
    /// Live detail updates and the friends page run only while their page is visible and the app is
    /// not paused. The profile and notices reload on every visit.
    /// </summary>
    partial void OnPageChanged(Page value)
    {
        OnBackdrop();
        OnPropertyChanged(nameof(PageTitle));
        Detail.Active = value == Page.Server && !_paused;
        if (value == Page.Profile)
            _ = Profile.LoadAsync();
        Friends.Activate(value == Page.Friends && !_paused);
        if (value == Page.Notices)
            _ = Notices.LoadAsync();
    }

    partial void OnBestChanged(ServerRow? value) => OnBackdrop();
    partial void OnSelectedChanged(ServerRow? value) => OnBackdrop();
    /// <summary>
    /// Tab and search only change the filter, so a view refresh is enough, while a new sort
    /// rebuilds the sort descriptions.
    /// </summary>
    partial void OnTabChanged(string value) => ServersView.Refresh();
    partial void OnSortChanged(ServerSort value) => ApplySort();
    partial void OnSearchChanged(string value) => ServersView.Refresh();
    /// <summary>
    /// Relabel recomputes the status strip along with every other label.
    /// </summary>
    partial void OnStatusChanged(HomeStatus? value) => Relabel();

    partial void OnGameRunningChanged(bool value)
    {
        // the rows' labels depend on whether the game is up
        foreach (var r in Servers)
            r.Relabel();
    }
    partial void OnPlayerNameChanged(string value)
    {
        OnPropertyChanged(nameof(PlayerInitial));
    }

    /// <summary>
    /// The badge flag and text derive from the count, so both are raised with it.
    /// </summary>
    partial void OnFriendBadgeChanged(int value)
    {
        OnPropertyChanged(nameof(HasFriendBadge));
        OnPropertyChanged(nameof(FriendBadgeText));
    }

    partial void OnNoticeBadgeChanged(int value)
    {
        OnPropertyChanged(nameof(HasNoticeBadge));
        OnPropertyChanged(nameof(NoticeBadgeText));
    }
}
