/*
 * Keeps the friends page in step with the social service by polling: the friend and request lists
 * reload every 8 seconds, and the open chat every 3 seconds while a friend is selected. Each load
 * replaces the rows of the observable collections; the computed flags don't follow those
 * collections, so every load raises their change notices itself. The last good friends snapshot in
 * _view gates chat loading and invites, and a message signature plus the highest shown id decide
 * when the chat is rebuilt and which rows animate. Activate must run first: it attaches the tick
 * handlers once and starts and stops the timers. Commands call the service, show a toast with the
 * outcome and then reload.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

/// <summary>The friends page. One list left; the open chat right; nothing else.
/// Polling is deliberate: the backend is plain HTTP, the wait asked for is "at most a few
/// seconds", and a websocket plus reconnect logic buys nothing at this size.</summary>
public sealed partial class FriendsViewModel : ObservableObject
{
    private MainViewModel _main;
    /// <summary>
    /// Both timers tick on the dispatcher thread, so their handlers can change the bound
    /// collections directly.
    /// </summary>
    private readonly DispatcherTimer _listTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    private readonly DispatcherTimer _chatTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Holds the pending debounced search; each query change cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? _search;
    /// <summary>
    /// Last successful friends snapshot, null until the first load succeeds; the loading and failed
    /// states, chat loading and Relabel depend on it.
    /// </summary>
    private FriendsView? _view;
    /// <summary>
    /// Keeps repeated Activate calls from attaching duplicate tick handlers.
    /// </summary>
    private bool _wired;
    /// <summary>
    /// Message count, last id, seen count and edited-or-deleted count of the chat as last rendered;
    /// the default value forces the next load to rebuild.
    /// </summary>
    private (int, long, int, int) _chatSignature;
    /// <summary>
    /// Highest message id rendered so far; a later rebuild animates only messages above it.
    /// </summary>
    private long _shownUpTo;
    /// <summary>
    /// Once set, Available stays true even without a social service.
    /// </summary>
    private bool _demo;

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _draft = "";
    [ObservableProperty] private FriendRow? _selected;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private bool _failed;
    [ObservableProperty] private bool _searching;
    [ObservableProperty] private bool _noHits;
    [ObservableProperty] private bool _canInvite;
    [ObservableProperty] private bool _menuOpen;

    public FriendsViewModel(MainViewModel main)
    {
        _main = main;
        Friends = new ObservableCollection<FriendRow>();
        Incoming = new ObservableCollection<RequestRow>();
        Outgoing = new ObservableCollection<RequestRow>();
        Hits = new ObservableCollection<SearchRow>();
        Messages = new ObservableCollection<MessageRow>();
    }

    public ObservableCollection<FriendRow> Friends { get; }
    public ObservableCollection<RequestRow> Incoming { get; }
    public ObservableCollection<RequestRow> Outgoing { get; }
    public ObservableCollection<SearchRow> Hits { get; }
    public ObservableCollection<MessageRow> Messages { get; }

    /// <summary>No controller config, no social at all. The page hides behind an
    /// explanation rather than asking things that cannot work.</summary>
    public bool Available => _demo || _main.Services.Social is not null;

    public bool HasFriends => Friends.Count > 0;
    public bool HasIncoming => Incoming.Count > 0;
    public bool HasOutgoing => Outgoing.Count > 0;
    public bool HasHits => Hits.Count > 0;
    /// <summary>
    /// Depends on Loading and Query as well as the collections, so it is raised by hand wherever
    /// those change.
    /// </summary>
    public bool NothingYet => Available && !Loading && Friends.Count == 0
        && Incoming.Count == 0 && Outgoing.Count == 0 && Query.Trim().Length == 0;

    public bool InChat => Selected is not null;
    public bool ChatEmpty => Selected is not null && Messages.Count == 0;
    public string ChatTitle => Selected?.Name ?? "";
    public string ChatStatus => Selected?.Status ?? "";

    private SocialService? Social => _main.Services.Social;

    public event EventHandler? ChatChanged;

    /// <summary>
    /// Fills the page with made-up people and a three-message chat without calling the service.
    /// </summary>
    public void LoadDemo()
    {
        PersonView P(string name) => new PersonView(Guid.NewGuid(), name, null, null);

        _demo = true;
        var now = DateTimeOffset.UtcNow;
        var playing = new FriendView(P("Sina"),
            new FriendPresence("game", Guid.NewGuid(), "Public 1", "de_mirage", "127.0.0.1:27015", now),
            2, now.AddDays(-40));
        var onSite = new FriendView(P("Arash"),
            new FriendPresence("site", null, null, null, null, now),
            0, now.AddDays(-12));
        var offline = new FriendView(P("Mina"),
            new FriendPresence("off", null, null, null, null, now.AddHours(-5)),
            0, now.AddDays(-3));

        Friends.Clear();
        foreach (var friend in SocialRules.Sorted(new[] { playing, onSite, offline }))
            Friends.Add(new FriendRow(friend));
        Incoming.Clear();
        Incoming.Add(new RequestRow(new RequestView(P("Dariush"), now.AddHours(-2))));
        Outgoing.Clear();
        Outgoing.Add(new RequestRow(new RequestView(P("Nika"), now.AddHours(-20))));

        // Selecting clears Messages through OnSelectedChanged, so the sample messages must be
        // added after this line.
        Selected = Friends[0];
        var me = Guid.NewGuid();
        // The playing friend was built with a server id, so the null-forgiving access holds.
        var server = new ServerRef(playing.Presence.ServerId!.Value, "Public 1", "127.0.0.1:27015");
        Messages.Clear();
        Messages.Add(new MessageRow(new ChatMessage(1, Selected.Id, me, ChatKind.Text,
            "سلام، امشب بازی داری؟", null, now.AddMinutes(-9), now, null, false), false));
        Messages.Add(new MessageRow(new ChatMessage(2, me, Selected.Id, ChatKind.Text,
            "آره، ساعت ۱۰ میام", null, now.AddMinutes(-8), now.AddMinutes(-7), null, false), true));
        Messages.Add(new MessageRow(new ChatMessage(3, Selected.Id, me, ChatKind.Invite,
            "", server, now.AddMinutes(-1), null, null, false), false)
        {
            // The demo invite gets a button that does nothing.
            JoinCommand = new RelayCommand(() => { })
        });

        // Computed properties don't follow collection changes, so their notices are raised here.
        OnPropertyChanged(nameof(HasFriends));
        OnPropertyChanged(nameof(HasIncoming));
        OnPropertyChanged(nameof(HasOutgoing));
        OnPropertyChanged(nameof(Available));
        OnPropertyChanged(nameof(ChatEmpty));
        _main.FriendBadge = 3;
    }

    /// <summary>
    /// Turning off stops both timers; turning on starts the list timer, starts the chat timer only
    /// when a friend is selected, and starts a load without awaiting it.
    /// </summary>
    public void Activate(bool on)
    {
        if (!_wired)
        {
            _wired = true;
            _listTimer.Tick += async (_, _) => await LoadAsync();
            _chatTimer.Tick += async (_, _) => await LoadChatAsync(false);
        }
        if (!on)
        {
            _listTimer.Stop();
            _chatTimer.Stop();
            return;
        }
        _listTimer.Start();
        if (Selected is not null)
            _chatTimer.Start();
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        var social = Social;
        if (social is null)
            return;

        // The spinner shows only before the first snapshot, so background polls don't flash it.
        Loading = _view is null;
        var result = await social.FriendsAsync(CancellationToken.None);
        Loading = false;
        // Failure shows only when nothing was ever loaded; a failed poll after a good one keeps
        // the old lists on screen.
        Failed = result.Value is null && _view is null;
        OnPropertyChanged(nameof(NothingYet));
        if (result.Value is null)
            return;

        _view = result.Value;
        // The rows are rebuilt as new objects, so the selection is remembered by id and looked up
        // again below; if that friend is gone, the chat closes.
        var selectedId = Selected?.Id;

        Friends.Clear();
        foreach (var friend in SocialRules.Sorted(_view.Friends))
            Friends.Add(new FriendRow(friend));
        Incoming.Clear();
        foreach (var request in _view.Incoming)
            Incoming.Add(new RequestRow(request));
        Outgoing.Clear();
        foreach (var request in _view.Outgoing)
            Outgoing.Add(new RequestRow(request));

        Selected = selectedId is { } id ? Friends.FirstOrDefault(f => f.Id == id) : null;
        // Invites are allowed only while the user's own presence state is "game".
        CanInvite = _view.MyPresence.State == "game";

        foreach (var name in new[] { nameof(HasFriends), nameof(HasIncoming), nameof(HasOutgoing),
                     nameof(NothingYet), nameof(ChatTitle), nameof(ChatStatus) })
            OnPropertyChanged(name);
        _main.NoteSocial(_view);
    }

    partial void OnQueryChanged(string value)
    {
        OnPropertyChanged(nameof(NothingYet));
        // Cancels any search in flight so its results can't overwrite those of the newer query.
        _search?.Cancel();
        // Queries shorter than two trimmed characters clear the results and search nothing.
        if (value.Trim().Length < 2)
        {
            Hits.Clear();
            Searching = false;
            NoHits = false;
            OnPropertyChanged(nameof(HasHits));
            return;
        }
        _ = SearchAsync(value, _search = new CancellationTokenSource());
    }

    private async Task SearchAsync(string query, CancellationTokenSource source)
    {
        try
        {
            // Debounce: typing again within 350 ms cancels this search before any request is sent.
            await Task.Delay(350, source.Token);
            var social = Social;
            if (social is null)
                return;

            Searching = true;
            var result = await social.SearchAsync(query, source.Token);
            // A newer query may have cancelled this search while the request was running; the
            // stale results are then dropped.
            if (source.IsCancellationRequested)
                return;

            Hits.Clear();
            // A failed request yields an empty list here, but NoHits stays false, since only a
            // successful result with zero entries sets it.
            foreach (var hit in result.Value ?? new List<SearchHit>())
                Hits.Add(new SearchRow(hit));
            NoHits = result.Value is { Count: 0 };
            OnPropertyChanged(nameof(HasHits));
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // After a cancel the newer search owns the Searching flag, so it is left as it is.
            if (!source.IsCancellationRequested)
                Searching = false;
        }
    }

    partial void OnSelectedChanged(FriendRow? oldValue, FriendRow? newValue)
    {
        // Compares by reference, so only the exact row instance that was selected is marked.
        foreach (var friend in Friends)
            friend.IsSelected = ReferenceEquals(friend, newValue);
        // A list reload selects the same friend's new row: the open chat and its draft stay.
        if (oldValue is not null && oldValue.Id == newValue?.Id)
            return;
        Messages.Clear();
        // Clearing the signature and the shown id makes the next load rebuild the chat with no row
        // animating.
        _chatSignature = default;
        _shownUpTo = 0;
        MenuOpen = false;
        Draft = "";
        foreach (var name in new[] { nameof(InChat), nameof(ChatTitle), nameof(ChatStatus), nameof(ChatEmpty) })
            OnPropertyChanged(name);

        if (newValue is null)
        {
            _chatTimer.Stop();
            return;
        }
        // The chat timer runs only while the page is active, that is while the list timer is
        // enabled.
        if (_listTimer.IsEnabled)
            _chatTimer.Start();
        _ = LoadChatAsync(true);
    }

    [RelayCommand]
    private void Select(FriendRow row) => Selected = row;

    [RelayCommand]
    private async Task AddAsync(SearchRow row)
    {
        if (row is null || Social is not { } social)
            return;

        var result = await social.RequestAsync(row.Id, null, CancellationToken.None);
        if (result.Value is { } request)
        {
            _main.Toast(Loc.T(request.Result == "accepted" ? "Fr.NowFriends" : "Fr.Sent"), ToastKind.Good);
            // Clearing the query also clears the search results through OnQueryChanged.
            Query = "";
            await LoadAsync();
        }
        else
        {
            _main.Toast(ErrorText(result.Error), ToastKind.Bad);
        }
    }

    [RelayCommand]
    private async Task AcceptAsync(RequestRow row)
    {
        if (row is null || Social is not { } social)
            return;

        var result = await social.AcceptAsync(row.Id, CancellationToken.None);
        if (result.Value is not null)
            _main.Toast(Loc.T("Fr.NowFriends"), ToastKind.Good);
        else
            _main.Toast(ErrorText(result.Error), ToastKind.Bad);
        // Reloads on success and on failure, so the lists show what the server holds.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DropRequestAsync(RequestRow row)
    {
        if (row is null || Social is not { } social)
            return;

        var result = await social.RemoveAsync(row.Id, CancellationToken.None);
        if (result.Value is null)
            _main.Toast(ErrorText(result.Error), ToastKind.Bad);
        await LoadAsync();
    }

    [RelayCommand]
    private void CloseChat()
    {
        MenuOpen = false;
        Selected = null;
    }

    [RelayCommand]
    private void OpenMenu() => MenuOpen = true;

    [RelayCommand]
    private void OpenSteamProfile()
    {
        MenuOpen = false;
        if (!AppServices.OpenSteamProfile(Selected?.SteamId))
            _main.Toast(Loc.T("Fr.NoSteam"), ToastKind.Info);
    }

    [RelayCommand]
    private void ClearHistory()
    {
        MenuOpen = false;
        var friend = Selected;
        if (friend is null)
            return;

        // The friend is captured now, so confirming acts on that friend even if the selection
        // changes while the dialog is open.
        _main.Dialog = new Dialog(Loc.T("Fr.ClearTitle"), Loc.F("Fr.ClearAsk", friend.Name),
            Loc.T("Fr.ClearAction"), () => _ = DoClearAsync(friend), DialogKind.Danger, null, null, null);
    }

    private async Task DoClearAsync(FriendRow friend)
    {
        var social = Social;
        if (social is null)
            return;

        var result = await social.ClearAsync(friend.Id, CancellationToken.None);
        if (result.Value is null)
        {
            _main.Toast(ErrorText(result.Error), ToastKind.Bad);
            return;
        }
        // Forces the reload below to rebuild the rows even if the new signature happens to equal
        // the stored one.
        _chatSignature = default;
        await LoadChatAsync(false);
    }

    [RelayCommand]
    private void RemoveFriend()
    {
        MenuOpen = false;
        var friend = Selected;
        if (friend is null)
            return;

        _main.Dialog = new Dialog(Loc.T("Fr.RemoveTitle"), Loc.F("Fr.RemoveAsk", friend.Name),
            Loc.T("Fr.Remove"), () => _ = DoRemoveAsync(friend), DialogKind.Danger, null, null, null);
    }

    private async Task DoRemoveAsync(FriendRow friend)
    {
        var social = Social;
        if (social is null)
            return;

        var result = await social.RemoveAsync(friend.Id, CancellationToken.None);
        if (result.Value is null)
        {
            _main.Toast(ErrorText(result.Error), ToastKind.Bad);
            return;
        }
        // Closes the chat before the reload, which no longer lists this friend.
        Selected = null;
        await LoadAsync();
    }

    [RelayCommand]
    private void JoinFriend(FriendRow row)
    {
        if (row is null || !row.CanJoin)
            return;

        var presence = row.View.Presence;
        // Joins only when the presence has an address; a missing server name becomes an empty
        // string.
        if (presence?.Address is { } address)
            _main.ConnectTo(presence.ServerId, presence.ServerName ?? "", address);
    }

    private async Task LoadChatAsync(bool first)
    {
        var friend = Selected;
        if (friend is null || Social is not { } social || _view is null)
            return;

        // The selection may change during the request; the history is then dropped so one friend's
        // messages are never shown under another.
        var history = (await social.HistoryAsync(friend.Id, null, CancellationToken.None)).Value;
        if (history is null || Selected?.Id != friend.Id)
            return;

        var messages = history.Messages.OrderBy(m => m.Id).ToList();
        // Example: 5 messages, last id 42, 3 seen and 1 edited give (5, 42, 3, 1); one more read
        // receipt makes it (5, 42, 4, 1), and that rebuilds the rows.
        var signature = (messages.Count,
            messages.Count == 0 ? 0L : messages[^1].Id,
            messages.Count(IsSeen),
            messages.Count(m => m.EditedAt.HasValue || m.Deleted));

        if (signature != _chatSignature)
        {
            _chatSignature = signature;
            var me = _view.Me.Id;
            var shownUpTo = _shownUpTo;
            Messages.Clear();
            foreach (var m in messages)
            {
                // Animate example: with 42 already shown, a polled message 43 animates; on the
                // first load or after a reset nothing animates.
                Messages.Add(new MessageRow(m, m.From == me)
                {
                    JoinCommand = new RelayCommand(() => ConnectInvite(m)),
                    Animate = !first && shownUpTo > 0 && m.Id > shownUpTo
                });
            }
            // An empty history resets the shown id to zero.
            _shownUpTo = messages.Count == 0 ? 0 : messages[^1].Id;
            OnPropertyChanged(nameof(ChatEmpty));
            ChatChanged?.Invoke(this, EventArgs.Empty);
        }

        // Marks the chat read when a message from the friend has no read time, or on first open
        // when the row still counts unread ones, then refreshes the badges.
        if (messages.Any(m => m.From == friend.Id && !m.ReadAt.HasValue) || (first && friend.Unread > 0))
        {
            await social.ReadAsync(friend.Id, CancellationToken.None);
            await _main.RefreshBadgesAsync();
        }
    }

    /// <summary>A message counts as seen once it carries a read time.</summary>
    private static bool IsSeen(ChatMessage m) => m.ReadAt.HasValue;

    private void ConnectInvite(ChatMessage message)
    {
        if (message.Server is { } server)
            _main.ConnectTo(server.Id, server.Name, server.Address);
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        var text = Draft.Trim();
        if (text.Length == 0 || Selected is not { } friend || Social is not { } social)
            return;

        // Messages longer than 500 characters are refused here, before any request.
        if (text.Length > SocialService.MaxMessage)
        {
            _main.Toast(Loc.T("Fr.Err.too_long"), ToastKind.Bad);
            return;
        }

        // The draft is cleared at once and restored if the send fails, so the text isn't lost.
        Draft = "";
        var result = await social.SendAsync(friend.Id, text, CancellationToken.None);
        if (result.Value is null)
        {
            Draft = text;
            _main.Toast(ErrorText(result.Error), ToastKind.Bad);
            return;
        }
        await LoadChatAsync(false);
    }

    [RelayCommand]
    private async Task InviteAsync()
    {
        if (Selected is not { } friend || Social is not { } social)
            return;

        if (!CanInvite)
        {
            _main.Toast(Loc.T("Fr.InviteNotInGame"), ToastKind.Info);
            return;
        }

        // CanInvite is set only from _view, so _view is non-null here; a missing server id is sent
        // as Guid.Empty.
        var result = await social.InviteAsync(friend.Id, _view!.MyPresence.ServerId ?? Guid.Empty,
            CancellationToken.None);
        if (result.Value is not null)
        {
            _main.Toast(Loc.T("Fr.InviteSent"), ToastKind.Good);
            await LoadChatAsync(false);
        }
        else
        {
            _main.Toast(ErrorText(result.Error), ToastKind.Bad);
        }
    }

    /// <summary>
    /// Known error codes map to their own text, "network" to the offline text and any other code to
    /// the generic failure text.
    /// </summary>
    private static string ErrorText(string code) => code switch
    {
        "network" => Loc.T("Fr.Offline"),
        "too_long" or "empty" or "not_friends" or "blocked" or "not_in_game" => Loc.T("Fr.Err." + code),
        _ => Loc.T("Fr.Failed"),
    };

    /// <summary>
    /// Does nothing before the first snapshot; otherwise it reloads the lists and clears the
    /// signature so the next chat load rebuilds every row.
    /// </summary>
    public void Relabel()
    {
        if (_view is null)
            return;

        _ = LoadAsync();
        _chatSignature = default;
    }
}
