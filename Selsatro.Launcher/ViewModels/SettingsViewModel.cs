/*
 * Backs the settings page, where each setter writes one field into Main.Services.Settings through Save
 * and persists it straight away, then applies the change where it can: language and theme through
 * Loc and App, start-up registration through AppServices, and the live tune's volume through
 * Main.Services.Mvp. Folder choices are validated with SteamLocator and then re-detected, and four path
 * properties are re-raised together. The volume slider also re-arms a one-shot timer so that a
 * preview plays only once the user stops moving it. The update check and sign-out commands work
 * through services on Main.Services and change Main's state flags.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Game;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

/// <summary>
/// The settings page. Choices are saved at once and most take
/// effect on the spot.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    /// <summary>The open tab.</summary>
    [ObservableProperty] private string _tab = "General";

    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        // Reads the saved folder overrides from Main.Services.Settings, so the folder texts are filled
        // before the page first binds.
        _paths = SteamLocator.Detect(Main.Services.Settings.SteamFolder, Main.Services.Settings.Cs2Folder);
        _updateText = "";
    }

    /// <summary>
    /// Replaced as a whole by RefreshPaths, never edited in place, so its four derived properties
    /// always agree.
    /// </summary>
    private SteamPaths _paths;

    /// <summary>The MVP preview. The volume slider fires on every movement, played 400 ms
    /// after the last one (re-armed each time) so dragging can't make it race itself.</summary>
    private DispatcherTimer? _previewTimer;

    public MainViewModel Main => _main;

    // ══ Language and theme ═══════════════════════════════════════════

    public string Language
    {
        // Only "fa" or "en" can come back, so setting any other value reads back as "en".
        get => Loc.Fa ? "fa" : "en";
        set
        {
            if (value == Language) return;
            Loc.Use(value);
            Save(s => s with { Language = value });
            OnPropertyChanged();   // every binding re-reads, in the new language
        }
    }

    public ThemeChoice Theme
    {
        // No equality check, so choosing the current theme applies and saves it again.
        get => App.Theme;
        set
        {
            App.UseTheme(value);
            Save(s => s with { Theme = value });
            OnPropertyChanged();
        }
    }

    public bool StartWithWindows
    {
        get => Main.Services.Settings.StartWithWindows;
        set
        {
            // In demo mode the system start-up entry is left alone, but the choice is still saved
            // and shown.
            if (!Main.Services.IsDemo) AppServices.StartWithWindows(value);
            Save(s => s with { StartWithWindows = value });
            OnPropertyChanged();
        }
    }

    public bool CloseToTray
    {
        get => Main.Services.Settings.CloseToTray;
        set
        {
            Save(s => s with { CloseToTray = value });
            OnPropertyChanged();
        }
    }

    // ══ Folders ══════════════════════════════════════════════════════

    public string SteamFolderText => PathText(_paths.Steam, _paths.SteamManual);
    public string Cs2FolderText => PathText(_paths.Cs2, _paths.Cs2Manual);
    public bool SteamFolderManual => _paths.SteamManual;
    public bool Cs2FolderManual => _paths.Cs2Manual;

    /// <summary>
    /// Example: a manual path gives "path  (manual label)" with two spaces, a detected path is
    /// shown as is, and null shows the not-found text.
    /// </summary>
    private static string PathText(string? path, bool manual) =>
        path is null ? Loc.T("Paths.NotFound")
                     : manual ? $"{path}  ({Loc.T("Paths.Manual")})" : path;

    private void RefreshPaths()
    {
        // Must run after Save, because detection reads the overrides from Main.Services.Settings.
        _paths = SteamLocator.Detect(Main.Services.Settings.SteamFolder, Main.Services.Settings.Cs2Folder);
        OnPropertyChanged(nameof(SteamFolderText));
        OnPropertyChanged(nameof(Cs2FolderText));
        OnPropertyChanged(nameof(SteamFolderManual));
        OnPropertyChanged(nameof(Cs2FolderManual));
    }

    [RelayCommand]
    private void PickSteamFolder()
    {
        var folder = Pick(Loc.T("Paths.PickSteam"), _paths.Steam);
        // Null means the dialog was cancelled; an invalid folder shows a toast and keeps the
        // previous setting.
        if (folder is null) return;
        if (!SteamLocator.IsSteamFolder(folder)) { Main.Toast(Loc.T("Paths.Invalid"), ToastKind.Bad); return; }
        Save(s => s with { SteamFolder = folder });
        RefreshPaths();
    }

    [RelayCommand]
    private void PickCs2Folder()
    {
        var folder = Pick(Loc.T("Paths.PickCs2"), _paths.Cs2);
        if (folder is null) return;
        if (!SteamLocator.IsCs2Folder(folder)) { Main.Toast(Loc.T("Paths.Invalid"), ToastKind.Bad); return; }
        Save(s => s with { Cs2Folder = folder });
        RefreshPaths();
    }

    [RelayCommand]
    private void AutoSteamFolder()
    {
        // Clearing the override to null and re-detecting drops the manual choice.
        Save(s => s with { SteamFolder = null });
        RefreshPaths();
    }

    [RelayCommand]
    private void AutoCs2Folder()
    {
        Save(s => s with { Cs2Folder = null });
        RefreshPaths();
    }

    private static string? Pick(string title, string? start)
    {
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = start ?? "" };
        // ShowDialog returns a nullable bool, so only an explicit true counts as a pick.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    // ══ Sounds and the MVP tune ══════════════════════════════════════

    public bool Sounds
    {
        get => Main.Services.Settings.Sounds;
        set { Save(s => s with { Sounds = value }); OnPropertyChanged(); }
    }

    public bool MvpMusic
    {
        get => Main.Services.Settings.MvpMusic;
        set { Save(s => s with { MvpMusic = value }); OnPropertyChanged(); }
    }

    public bool MvpOthers
    {
        get => Main.Services.Settings.MvpOthers;
        set { Save(s => s with { MvpOthers = value }); OnPropertyChanged(); }
    }

    public double MvpVolume
    {
        get => Main.Services.Settings.MvpVolume;
        set
        {
            // Example: 57.6 rounds to 58, 130 clamps to 100 and -3 to 0. Math.Round rounds halves
            // to even, so 50.5 gives 50. A move that rounds to the stored value returns early and
            // does not re-arm the preview.
            var volume = (int)Math.Clamp(Math.Round(value), 0, 100);
            if (volume == Main.Services.Settings.MvpVolume) return;

            Save(s => s with { MvpVolume = volume });
            OnPropertyChanged();
            OnPropertyChanged(nameof(MvpVolumeText));

            // Live: if a tune is already playing, the level moves with the slider.
            Main.Services.Mvp?.SetVolume(volume);

            // A short tune to hear the level by, played after the user pauses.
            _previewTimer?.Stop();
            // A fresh timer replaces the stopped one each time, so only the last movement's timer
            // can tick.
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _previewTimer.Tick += (sender, e) =>
            {
                ((DispatcherTimer)sender!).Stop();
                // Reads the volume at tick time, which is the value from the last movement, and
                // does not wait for the preview to finish.
                _ = Main.Services.Mvp?.PreviewAsync(Main.Services.Settings.MvpVolume);
            };
            _previewTimer.Start();
        }
    }

    /// <summary>
    /// Formats the stored whole-number volume with group separators, for example 75 becomes "75%".
    /// </summary>
    public string MvpVolumeText => Loc.N(Main.Services.Settings.MvpVolume, "#,0") + "%";

    private void Save(Func<LauncherSettings, LauncherSettings> change)
    {
        // Records are replaced with "with" and not mutated, and every change is written to disk at
        // once.
        Main.Services.Settings = change(Main.Services.Settings);
        Main.Services.Save();
    }

    // ══ This app ═════════════════════════════════════════════════════

    [RelayCommand]
    private static void OpenData() => AppServices.OpenFolder(AppPaths.Root);

    [RelayCommand]
    private static void OpenLogs() => AppServices.OpenFolder(AppPaths.Logs);

    /// <summary>Check for a newer launcher version.</summary>
    [RelayCommand]
    private async Task CheckUpdate()
    {
        var service = Main.Services.Updates;
        // With no update service the text reads as up to date, and nothing is checked.
        if (service is null) { UpdateText = Loc.T("Update.Latest"); return; } // demo

        UpdateText = Loc.T("Update.Checking");
        var state = await service.CheckAsync();
        UpdateText = state switch
        {
            UpdateState.Ready => Loc.T("Update.Ready"),
            UpdateState.Failed => Loc.T("Update.Failed"),
            _ => Loc.T("Update.Latest"),
        };
        // Takes the flag from the service's State after the check, not from the returned value; it
        // is only ever set to true here.
        if (service.State == UpdateState.Ready) Main.UpdateReady = true;
    }

    /// <summary>
    /// Set to "" in the constructor until a check runs.
    /// </summary>
    [ObservableProperty] private string _updateText;

    // ══ Account ══════════════════════════════════════════════════════

    [RelayCommand]
    private async Task SignOut()
    {
        if (Main.Services.IsDemo) { Main.Toast(Loc.T("Demo.Line"), ToastKind.Info); return; }

        // Main.Stop() runs before the sign-out call. The switch to the sign-in screen happens only
        // after SignOutAsync completes, so if it throws, the mode stays as it was.
        Main.Stop();
        await Main.Services.Auth.SignOutAsync();
        Main.Mode = AppMode.SignIn;
        Main.SignIn.Notice = "";
    }
}
