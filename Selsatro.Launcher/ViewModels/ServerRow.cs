/*
 * Holds one server's row state for the browser list and rebuilds it whenever data arrives. Update
 * applies fresh server data and SetPing applies a ping result, and both finish in Relabel, which
 * recomputes every localized text from the stored Server, State, AcBlocked and PingSort. The
 * constructor stores the server without building any labels, so the texts stay empty until Update
 * or Relabel runs. Commands and user favourite changes go to the shared MainViewModel, which owns
 * connecting, opening, favourites and the backdrop.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Net;
using Selsatro.Launcher.Game;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

public sealed partial class ServerRow : ObservableObject
{
    private readonly MainViewModel _main;

    public ServerRow(MainViewModel main, PublicServer server)
    {
        _main = main;
        _server = server;
    }

    public Guid Id => Server.Id;
    /// <summary>
    /// Live servers rank 0, full or match-in-progress servers rank 1, and maintenance or offline
    /// servers rank 2.
    /// </summary>
    public int SortGroup => State switch { RowState.Live => 0, RowState.Full or RowState.MatchOn => 1, _ => 2 };
    public int PlayersSort => Server.Players;

    private bool _loading;             // programmatic IsFavorite loads must not toggle the favourite

    public void LoadFavorite(bool on)
    {
        _loading = true;
        // The generated setter raises nothing when the value is unchanged, so loading an equal
        // value is a no-op.
        IsFavorite = on;
        _loading = false;
    }

    [RelayCommand]
    private void Connect() => _main.Connect(this);

    [RelayCommand]
    private void Open() => _main.OpenCommand.Execute(this);

    public void Update(PublicServer server, IReadOnlyList<ScoreboardPlayer> players)
    {
        var artKey = Maps.ArtKey(server.Type, server.Name, server.Map);
        // This comparison is made before Map is overwritten, so the backdrop refresh below fires
        // only when the art key really changes.
        bool artChanged = Map != artKey;
        Server = server;
        Players = players;
        Map = artKey;
        // Fill is the fraction of seats taken, so 30 of 64 gives 0.46875. A null or zero
        // MaxPlayers gives 0 instead of dividing by zero.
        Fill = server.MaxPlayers is > 0 and var max ? (double)server.Players / max : 0;
        // Maintenance outranks offline, and offline outranks full. A full Mix server reads as
        // MatchOn rather than Full.
        State = server.Maintenance ? RowState.Maintenance
              : !server.Online ? RowState.Offline
              : server.Full ? (server.Type == ServerKind.Mix ? RowState.MatchOn : RowState.Full)
              : RowState.Live;
        AcBlocked = _main.AcBlocksKind(server.Type);
        // This parses as (Live or Full) && !AcBlocked, so only live or full servers that are not
        // blocked can be acted on.
        CanAct = State is RowState.Live or RowState.Full && !AcBlocked;
        // These properties are computed, so their change notifications must be raised by hand.
        OnPropertyChanged(nameof(SortGroup));
        OnPropertyChanged(nameof(PlayersSort));
        if (artChanged)
            _main.OnBackdrop();
        // Relabel runs last so the texts read the new State and AcBlocked.
        Relabel();
    }

    public void SetPing(PingStats stats)
    {
        PingBand = stats.Band;
        // No answer → the end of the ascending scale, so a silent server never sorts as
        // the best.
        PingSort = stats.Median ?? double.MaxValue;
        Relabel();
    }

    public void Relabel()
    {
        Name = Server.Name;
        // "SELSATRO | Selsatro Gaming" → "Selsatro Gaming": the network prefix is dropped.
        int bar = Server.Name.StartsWith("SELSATRO", StringComparison.OrdinalIgnoreCase) ? Server.Name.IndexOf('|') : -1;
        // Names without the prefix or a bar, or whose bar is the last character, are kept whole.
        ShortName = bar > 0 && bar + 1 < Server.Name.Length ? Server.Name[(bar + 1)..].Trim() : Server.Name;
        // Persian name when the UI is Persian, otherwise the title-cased Latin name.
        var info = Maps.Info(Server.Map);
        // A null Picture marks an unknown map, so the raw map code is shown instead.
        MapText = Loc.Fa ? info.Fa
              : info.Picture != null ? System.Globalization.CultureInfo.InvariantCulture.TextInfo
                    .ToTitleCase(info.Latin.ToLowerInvariant())
              : Server.Map ?? "";
        MapLatin = info.Latin;
        TypeText = Loc.T($"Type.{Server.Type}");
        PlayersText = Loc.F("Players.OfMax", Server.Players, Server.MaxPlayers ?? 0);
        StateText = Loc.T($"State.{State}");
        // An anti-cheat block overrides every state-specific label.
        ActionText = AcBlocked
            ? Loc.T("Ac.Blocked.Row")
            : State switch
              {
                  RowState.Full => Loc.T("Btn.Queue"),
                  RowState.Live => _main.GameRunning ? Loc.T("Btn.ConnectRunning") : Loc.T("Btn.Connect"),
                  RowState.MatchOn => Loc.T("Reason.MatchOn"),
                  RowState.Maintenance => Loc.T("Reason.Maintenance"),
                  _ => Loc.T("Reason.Offline"),
              };
        QueueText = Server.Queue > 0 ? Loc.F("Queue.Count", Server.Queue) : "";
        // When PingSort is MaxValue the server gave no answer and a dash is shown. Otherwise the
        // value has grouped thousands and no decimals.
        PingText = PingSort < double.MaxValue ? Loc.N(PingSort, "#,0") : "—";
        PingTip = PingSort < double.MaxValue ? PingText + " " + Loc.T("Ping.Ms") : Loc.T("Ping.NoAnswer");
    }

    [ObservableProperty] private PublicServer _server;
    [ObservableProperty] private IReadOnlyList<ScoreboardPlayer> _players = Array.Empty<ScoreboardPlayer>();
    [ObservableProperty] private string _name = "", _shortName = "", _mapText = "", _mapLatin = "", _typeText = "", _playersText = "", _stateText = "", _actionText = "";
    [ObservableProperty] private string? _map;                 // map art key
    [ObservableProperty] private string _pingText = "—", _pingTip = "";
    [ObservableProperty] private PingBand _pingBand = PingBand.None;
    [ObservableProperty] private double _pingSort = double.MaxValue;   // highest = worst / no answer
    [ObservableProperty] private string _queueText = "";
    [ObservableProperty] private double _fill;
    [ObservableProperty] private RowState _state;
    [ObservableProperty] private bool _canAct;
    [ObservableProperty] private bool _isFavorite;
    [ObservableProperty] private bool _acBlocked;   // anti-cheat blocks this server kind

    partial void OnIsFavoriteChanged(bool value)
    {
        // This fires after the new value is stored, so ToggleFavorite sees the updated IsFavorite.
        if (!_loading) _main.ToggleFavorite(this);
    }
}
