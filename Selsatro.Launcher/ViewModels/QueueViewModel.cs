/*
 * Drives the queue overlay. Start gives Main.Services.Queue a launch delegate and, in demo mode only, a
 * fake server reading. The queue reports progress through its Changed event, which is marshalled
 * onto the UI dispatcher. OnChanged closes the overlay on the four end states, and a one-second
 * clock keeps the elapsed and player labels current.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Game;
using Selsatro.Launcher.Net;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

/// <summary>
/// The waiting room: asking until someone leaves, and the one screen to
/// cancel from. It's an overlay rather than the home card alone, so the cancel is always
/// in sight.
/// </summary>
public sealed partial class QueueViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Ticks every second only while the overlay is open, to move the elapsed time along.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null until the first Start, and Relabel does nothing until then. It keeps the last server
    /// after Finish.
    /// </summary>
    private ServerRow? _row;

    [ObservableProperty] private bool _visible;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _elapsed = "";
    [ObservableProperty] private string _players = "";

    public QueueViewModel(MainViewModel main)
    {
        _main = main;
        _clock.Tick += (_, _) => Relabel();
        // BeginInvoke queues OnChanged on the UI thread, whatever thread raised Changed, because
        // it sets bound properties.
        main.Services.Queue.Changed += (_, _) =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(OnChanged);
    }

    /// <summary>The queue's two doors, picked by mode. Demo: fake live reads that free a
    /// place after eight seconds, and a launch that always succeeds.</summary>
    public void Start(ServerRow row)
    {
        _row = row;
        Visible = true;

        Func<string, int, CancellationToken, Task<A2sInfo>>? query = null;
        Func<Selsatro.Launcher.Api.PublicServer, bool> launch;

        if (_main.Services.IsDemo)
        {
            var started = DateTimeOffset.UtcNow;
            // Reports 16 of 16 players for the first eight seconds after Start, then 15 of 16,
            // which frees a place.
            query = (_, _, _) => Task.FromResult(new A2sInfo(
                row.Name, row.Map ?? "",
                DateTimeOffset.UtcNow - started > TimeSpan.FromSeconds(8) ? 15 : 16, 16, 0, 20.0));
            launch = _ => true;
        }
        else
        {
            // Outside demo mode, query stays null when passed to the queue.
            launch = server => _main.StartGame(server, server.Name, announce: false);
        }

        _main.Services.Queue.Start(row.Server, launch, query);
        _clock.Start();
        // Labels the overlay at once rather than after the first clock tick.
        Relabel();
    }

    private void OnChanged()
    {
        // States not listed here only relabel, and the overlay stays open.
        switch (_main.Services.Queue.State)
        {
            case QueueState.Connected:
                Finish(); _main.Services.Ding();
                _main.Services.Balloon?.Invoke(Loc.T("App.Title"), Loc.T("Queue.Freed"));
                _main.Toast(Loc.T("Queue.Freed"), ToastKind.Good);
                break;
            case QueueState.GaveUp:
                Finish(); _main.Toast(Loc.T("Queue.GaveUp"), ToastKind.Bad);
                break;
            case QueueState.Cancelled:
                // No toast – the player knows why they cancelled.
                Finish();
                break;
            case QueueState.Unreachable:
                Finish();
                _main.Toast(Loc.T("Queue.Unreachable"), ToastKind.Bad);
                break;
        }
        Relabel();
    }

    private void Finish()
    {
        Visible = false;
        _clock.Stop();
    }

    [RelayCommand]
    public void Cancel() => _main.Services.Queue.Cancel();

    public void Relabel()
    {
        if (_row is null) return;
        var q = _main.Services.Queue;

        Title = Loc.F("Queue.Title", _row.Name);
        var time = DateTimeOffset.UtcNow - q.StartedAt;
        // Whole minutes are not wrapped into hours, so 125 seconds shows "2:05" and 65 minutes
        // shows "65:00".
        Elapsed = Loc.Digits($"{(int)time.TotalMinutes}:{time.Seconds:00}");
        // Stays empty until the queue has both a player count and a maximum.
        Players = q.LastPlayers is { } pl && q.LastMax is { } mx ? Loc.F("Players.OfMax", pl, mx) : "";
    }
}
