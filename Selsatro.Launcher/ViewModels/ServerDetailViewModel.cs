/*
 * Shows one server's detail page and keeps it current while visible. Show picks the row and starts
 * a load, and the Active switch runs the five-second timer whose ticks load again. Each load
 * stores the detail, pushes server and players back into the shared row, and rebuilds every list
 * through Relabel. Sync swaps a list's contents only when they differ, so repeated identical polls
 * leave the bound views alone.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

public sealed record RankLine(string Position, string Name, string Xp);
public sealed record BanLine(string Name, string Reason, string When);
public sealed record HourBar(double Height, string Tip, bool Now);

/// <summary>
/// The server page of the launcher — the desktop counterpart of the website's <c>/servers/{id}</c>.
/// While active, the full detail (scoreboard, players, rankings, bans, 24h pattern) reloads every 5s.
/// </summary>
public sealed partial class ServerDetailViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private Api.ServerDetail? _detail;

    [ObservableProperty] private ServerRow? _row;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private bool _failed;
    [ObservableProperty] private string _pingLine = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _tCount = "";
    [ObservableProperty] private string _ctCount = "";

    public ObservableCollection<PlayerLine> T { get; } = new();
    public ObservableCollection<PlayerLine> Ct { get; } = new();
    public ObservableCollection<PlayerLine> Spectators { get; } = new();
    public ObservableCollection<RankLine> TopRanks { get; } = new();
    public ObservableCollection<BanLine> Bans { get; } = new();
    public ObservableCollection<HourBar> Hours { get; } = new();

    public ServerDetailViewModel(MainViewModel main)
    {
        _main = main;
        // DispatcherTimer raises Tick on the dispatcher thread, so loads start on the UI thread
        // that owns the bound collections.
        _timer.Tick += async (_, _) => await LoadAsync();
    }

    public bool Active
    {
        get => _timer.IsEnabled;
        set
        {
            // Setting the current value again does nothing, so repeated activation cannot queue
            // extra loads.
            if (value == _timer.IsEnabled) return;
            _timer.IsEnabled = value;
            // Loading right away on activation avoids showing data up to five seconds old before
            // the first tick.
            if (value) _ = LoadAsync();
        }
    }

    public void Show(ServerRow row)
    {
        // Lists are cleared only when a different row object arrives; reopening the same row keeps
        // its last data on screen until the new load lands.
        if (!ReferenceEquals(Row, row))
        {
            _detail = null;
            T.Clear(); Ct.Clear(); Spectators.Clear();
            TopRanks.Clear(); Bans.Clear(); Hours.Clear();
        }

        Row = row;
        Address = row.Server.Address;
        OnPing();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var row = Row;
        if (row is null) return;

        // Keep the last frame through a blip — only the very first load blanks the page.
        Loading = _detail is null;
        var result = await _main.Services.Data.ServerAsync(row.Id);
        Loading = false;
        // Failed is raised only when nothing has ever loaded; a failed refresh keeps the earlier
        // detail visible.
        Failed = result.Value is null && _detail is null;
        // If the user switched servers during the await, this result belongs to the old row and is
        // dropped.
        if (result.Value is null || !ReferenceEquals(Row, row)) return;

        _detail = result.Value;
        row.Update(result.Value.Server, result.Value.Players);
        Relabel();
    }

    public void OnPing()
    {
        if (Row is null) return;
        var st = _main.PingOf(Row.Id);
        PingLine = st.Median is null
            ? Loc.T("Ping.NoAnswer")
            : Loc.F("Detail.PingLine", Math.Round(st.Median.Value), Math.Round(st.Min.GetValueOrDefault()),
                Math.Round(st.Max.GetValueOrDefault()), Math.Round(st.Jitter.GetValueOrDefault(), 1));
    }

    public void Relabel()
    {
        // Each entry shows the upper-cased first character of the name, or "?" when the name is
        // empty.
        PlayerLine Line(Api.ScoreboardPlayer p) => new(
            p.Name, p.Name.Length > 0 ? p.Name[..1].ToUpperInvariant() : "?",
            Loc.N(p.Kills), Loc.N(p.Deaths), Loc.N(p.Score), Loc.N(p.Ping), p.Team);

        // The ping line is refreshed even when no detail has loaded yet.
        OnPing();
        var d = _detail;
        if (d is null) return;

        // T = 2, CT = 3, Spec = everything else. Highest score on top.
        Sync(T, d.Players.Where(p => p.Team == 2).OrderByDescending(p => p.Score).Select(Line));
        Sync(Ct, d.Players.Where(p => p.Team == 3).OrderByDescending(p => p.Score).Select(Line));
        Sync(Spectators, d.Players.Where(p => p.Team is not 2 and not 3).Select(Line));
        TCount = Loc.N(T.Count); CtCount = Loc.N(Ct.Count);

        Sync(TopRanks, d.TopRanks.Take(5).Select(t =>
            new RankLine(Loc.N(t.Position), t.Name, Loc.N(t.Xp))));

        // A missing or empty reason falls back to a localized text. A ban lasting 0.3 days rounds
        // to 0 and is shown as 1; one lasting 2.6 days shows 3.
        Sync(Bans, d.RecentBans.Take(5).Select(b => new BanLine(
            b.Name,
            b.Reason is { Length: > 0 } ? b.Reason : Loc.T("Detail.NoReason"),
            b.ExpiresAt is null ? Loc.T("Detail.Permanent")
                : Loc.F("Detail.Days", Math.Max(1, Math.Round((b.ExpiresAt.Value - b.CreatedAt).TotalDays))))));

        var counts = d.Hours;
        // Bars are rebuilt only for exactly 24 values; any other count leaves the previous bars
        // unchanged.
        if (counts is { Count: 24 })
        {
            // Heights are relative to the busiest hour: with a maximum of 40, a value of 10 gives
            // 0.25. The floor of 1 keeps an all-zero day from dividing by zero.
            var max = Math.Max(1, counts.Max());
            var now = Loc.InTehran(DateTimeOffset.UtcNow).Hour;
            Sync(Hours, counts.Select((v, h) =>
                new HourBar(v / max, Loc.F("Detail.HourTip", h, Math.Round(v)), h == now)));
        }
    }

    private static void Sync<T>(ObservableCollection<T> list, IEnumerable<T> items)
    {
        var next = items.ToList();
        // Items are compared with Equals, which for the records here means by value.
        if (next.SequenceEqual(list)) return;   // no repaint when nothing changed
        list.Clear();
        foreach (var it in next) list.Add(it);
    }

    [RelayCommand]
    private void Back() => _main.BackCommand.Execute(null);

    [RelayCommand]
    private void CopyAddress()
    {
        Clip.Set(Address);
        _main.Toast(Loc.T("Copied"), ToastKind.Good);
    }

    [RelayCommand]
    private void OpenOnSite()
    {
        // Nothing opens until a server row has been shown.
        if (Row is { } r) _main.Services.OpenSite($"/servers/{r.Id}");
    }
}
