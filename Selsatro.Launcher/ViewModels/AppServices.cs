/*
 * Bundles the services the view models share, together with the mutable launcher settings and a
 * hook for tray balloons. Saving goes through Save, which never writes in demo mode. The static
 * helpers change the Windows Run entry, open a Steam profile page and open a folder in Explorer;
 * each logs known failures instead of throwing them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using Microsoft.Win32;
using Selsatro.Launcher.Game;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels
{
    /// <summary>The services shared by the view models.</summary>
    public sealed class AppServices
    {
        /// <summary>
        /// Data is required; the other services stay null in demo mode (and Updates and Signatures
        /// without an update key), which the view models check for.
        /// </summary>
        public required IGameData Data { get; init; }
        public QueueService Queue { get; } = new();
        public Api.ApiClient? Api { get; init; }
        public Api.AuthService? Auth { get; init; }
        public PresenceService? Presence { get; init; }
        public UpdateService? Updates { get; init; }
        public SocialService? Social { get; init; }
        public MvpMusicService? Mvp { get; init; }
        public NewsService? News { get; init; }
        public SignatureFeedService? Signatures { get; init; }
        public required Uri Site { get; init; }
        /// <summary>
        /// Replaced as a whole, never edited in place: the window assigns a copy made with a
        /// with-expression before calling Save.
        /// </summary>
        public LauncherSettings Settings { get; set; } = new();
        public bool IsDemo => Data.IsDemo;
        public Action<string, string>? Balloon { get; set; }

        public void Save()
        {
            // Demo mode never writes the real preferences.
            if (IsDemo) { return; }
            SettingsStore.Save(Settings);
        }

        /// <summary>
        /// A path starting with a slash replaces the whole path of Site, keeping only its scheme
        /// and host.
        /// </summary>
        public bool OpenSite(string path) => Selsatro.Launcher.Api.AuthService.OpenInBrowser(new Uri(Site, path).AbsoluteUri, Site);

        public void Ding()
        {
            if (Settings.Sounds) { SystemSounds.Asterisk.Play(); }
        }

        /// <summary>Adds or removes the per-user Run value that starts the launcher in the tray.</summary>
        public static void StartWithWindows(bool on)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if missing, so turning the option on
                // works even when no Run key exists yet.
                using var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run")!;
                // The quotes keep a path with spaces together; if ProcessPath is null, even a
                // request to turn it on removes the value.
                if (on && Environment.ProcessPath is { } path) { key.SetValue("DalraZo", "\"" + path + "\" --tray"); }
                else { key.DeleteValue("DalraZo", throwOnMissingValue: false); }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
            {
                // The toggle simply won't take.
                Log.Warn("start with windows not changed", ex);
            }
        }

        /// <summary>
        /// Registers the selsatro: link type for the current user, so that a link on the site
        /// starts this launcher, or reaches the running one, with the link as its argument.
        /// </summary>
        public static void RegisterLinks()
        {
            if (Environment.ProcessPath is not { } path) { return; }
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\selsatro")!;
                key.SetValue("URL Protocol", "");
                using var command = key.CreateSubKey("shell\\open\\command")!;
                command.SetValue("", "\"" + path + "\" \"%1\"");
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
            {
                // Links then just don't open the launcher.
                Log.Warn("link type not registered", ex);
            }
        }

        /// <summary>Opens only canonical 17-digit SteamID64 pages; the badge can't point anywhere else.</summary>
        public static bool OpenSteamProfile(string? steamId)
        {
            // Example: a 16-digit value, or 17 characters containing a letter, returns false
            // without starting anything.
            if (steamId is not { Length: 17 } || !steamId.All(char.IsAsciiDigit)) { return false; }
            try
            {
                Process.Start(new ProcessStartInfo("https://steamcommunity.com/profiles/" + steamId) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // The page just doesn't open — a missing default browser shouldn't crash the sheet.
                Log.Warn("steam profile didn't open", ex);
                return false;
            }
        }

        /// <summary>Shows a folder in Explorer, creating it first.</summary>
        public static void OpenFolder(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // Quoting the argument keeps a folder path with spaces as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = false });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.IO.IOException)
            {
                // The folder just doesn't open.
                Log.Warn("folder didn't open", ex);
            }
        }

        /// <summary>The null default keeps every mode behaving like "not running".</summary>
        public IAntiCheatClient AntiCheat { get; init; } = new NullAntiCheatClient();
    }
}
