/*
 * Keeps the full help catalogue in _all and derives the visible sections and the category chips
 * from it whenever the search text or the selected category changes. Load resolves every string
 * through the application resources and then calls Refresh, and a language change runs Load again.
 * The commands change the category, open the support page, or switch to the Network tab in
 * Settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

/// <summary>A category filter chip — "" is the All tab.</summary>
public sealed record HelpTab(string Id, string Title, bool IsSelected);

/// <summary>The Help tab: a searchable, categorised help catalogue.</summary>
public sealed partial class HelpViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Empty until the constructor's Load runs; each Refresh reads it for both the filtered list
    /// and the chips.
    /// </summary>
    private IReadOnlyList<HelpSection> _all = Array.Empty<HelpSection>();

    /// <summary>Search text; narrows the visible sections live.</summary>
    [ObservableProperty]
    private string _query = "";

    /// <summary>The selected category id; "" shows every section.</summary>
    [ObservableProperty]
    private string _section = "";

    /// <summary>The category chips — All plus one per section.</summary>
    public IReadOnlyList<HelpTab> Tabs { get; private set; } = Array.Empty<HelpTab>();

    /// <summary>The sections currently shown after search + category.</summary>
    public IReadOnlyList<HelpSection> Visible { get; private set; } = Array.Empty<HelpSection>();

    /// <summary>True when at least one section matches — gates the empty state.</summary>
    public bool HasResults => Visible.Count > 0;

    public HelpViewModel(MainViewModel main)
    {
        _main = main;
        Load();
        // Rebuild the catalogue when the resolved strings change language.
        Loc.Changed += (_, _) => { Load(); };
    }

    /// <summary>Resolves every help string and rebuilds the catalogue, then filters.</summary>
    private void Load()
    {
        // A key that is missing from the resources, or whose resource is not a string, reaches the
        // builder as null.
        _all = HelpContent.Build(key =>
            System.Windows.Application.Current?.TryFindResource(key) as string);
        Refresh();
    }

    private void Refresh()
    {
        var filtered = HelpContent.Filter(_all, Query);
        // Search filters first, then the category. For example, a query matching three sections
        // with Section "x" keeps only the one whose Id is "x", or none, which shows the empty
        // state.
        Visible = Section.Length == 0
            ? filtered
            : filtered.Where(s => s.Id == Section).ToList();
        var tabs = new List<HelpTab> { new("", Loc.T("Help.All"), Section.Length == 0) };
        // Chips come from the unfiltered catalogue, so a category stays selectable even when the
        // search hides it.
        tabs.AddRange(_all.Select(s => new HelpTab(s.Id, s.Title, s.Id == Section)));
        Tabs = tabs;
        // Raised by hand because these are plain properties; HasResults is computed from Visible,
        // so it must be raised too.
        OnPropertyChanged(nameof(Tabs));
        OnPropertyChanged(nameof(Visible));
        OnPropertyChanged(nameof(HasResults));
    }

    partial void OnQueryChanged(string value) => Refresh();

    partial void OnSectionChanged(string value) => Refresh();

    [RelayCommand]
    private void Select(string? id) => Section = id ?? "";

    /// <summary>Opens the support page; shows a toast when that fails.</summary>
    [RelayCommand]
    private void OpenSupport()
    {
        // The toast appears only when OpenSite returns false.
        if (!_main.Services.OpenSite("/support"))
            _main.Toast(Loc.T("Connect.Failed"), ToastKind.Bad);
    }

    /// <summary>Jumps to the Network tab on Settings.</summary>
    [RelayCommand]
    private void OpenTroubleshooter()
    {
        _main.Prefs.Tab = "Network";
        _main.Page = Page.Settings;
    }
}
