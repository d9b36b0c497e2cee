/*
 * A home-page card for one server kind that holds its player and server counts, with Open
 * switching the shell to that kind's server list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

public sealed partial class TypeCard : ObservableObject
{
    private readonly MainViewModel _main;

    [ObservableProperty] private int _players;
    [ObservableProperty] private int _count;
    [ObservableProperty] private string _map;
    [ObservableProperty] private string _title;
    [ObservableProperty] private string _line;
    [ObservableProperty] private string _playersText;
    [ObservableProperty] private string _countText;

    public TypeCard(MainViewModel main, ServerKind kind)
    {
        _main = main;
        Kind = kind;
        _title = "";
        _line = "";
        _playersText = "";
        _countText = "";
    }

    public ServerKind Kind { get; }

    [RelayCommand]
    private void Open()
    {
        _main.Tab = Kind.ToString().ToLowerInvariant();
        _main.Page = Page.Servers;
    }

    /// <summary>
    /// Labels are rebuilt only here, so call this after changing Players or Count, or after the
    /// language changes.
    /// </summary>
    public void Relabel()
    {
        Title = Loc.T($"Type.{Kind}");
        Line = Loc.T($"Type.{Kind}.Line");
        PlayersText = Loc.N(Players, "#,0");
        // Exactly one server picks the singular text; any other count, zero included, is formatted
        // into the plural text.
        CountText = Count == 1 ? Loc.T("Home.TypeServers1") : Loc.F("Home.TypeServers", Count);
    }
}
