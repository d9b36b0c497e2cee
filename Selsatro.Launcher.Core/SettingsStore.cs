/*
 * Reads and writes LauncherSettings as indented JSON, with camelCase names, at AppPaths.Settings.
 * Clean runs on both load and save, so out-of-range values never reach the app or the disk.
 * Unreadable files fall back to defaults and are kept aside, and save failures are logged rather
 * than thrown.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selsatro.Launcher;

/// <summary>settings.json under %LOCALAPPDATA%. A corrupt file falls back to defaults.</summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    public static LauncherSettings Load()
    {
        try
        {
            // A missing file gives defaults without creating a file; one is written only on Save.
            if (!File.Exists(AppPaths.Settings)) return new LauncherSettings();
            var loaded = JsonSerializer.Deserialize<LauncherSettings>(
                File.ReadAllText(AppPaths.Settings), Json);
            // A file holding the JSON literal null deserializes to null and is treated as
            // defaults.
            return Clean(loaded ?? new LauncherSettings());
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.Warn("settings unreadable, using defaults", e);
            // The bad file is copied aside for diagnosis. Overwriting keeps only the latest bad
            // copy, and a failed copy is ignored.
            try { File.Copy(AppPaths.Settings, AppPaths.Settings + ".bad", overwrite: true); }
            catch (Exception copy) when (copy is IOException or UnauthorizedAccessException) { }
            return new LauncherSettings();
        }
    }

    public static void Save(LauncherSettings settings)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            // Write-then-rename, so a crash mid-write cannot leave a torn file behind.
            var temp = AppPaths.Settings + ".tmp";
            // Cleaning before writing means a bad value set in memory is never saved.
            File.WriteAllText(temp, JsonSerializer.Serialize(Clean(settings), Json), Encoding.UTF8);
            // The rename replaces the old file in one step, so readers see either the old settings
            // or the new ones.
            File.Move(temp, AppPaths.Settings, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("settings not saved", e);
        }
    }

    /// <summary>Anything a player cannot produce by clicking around is not trusted.</summary>
    internal static LauncherSettings Clean(LauncherSettings s) => s with
    {
        Language = s.Language == "en" ? "en" : "fa",
        UpdateChannel = s.UpdateChannel == "beta" ? "beta" : "stable",
        Favorites = (s.Favorites ?? Array.Empty<string>())
            .Where(f => Guid.TryParse(f, out _)).Distinct().Take(50).ToList(),
        LastServerId = Guid.TryParse(s.LastServerId, out var id) ? s.LastServerId : null,
        SteamFolder = Game.SteamLocator.IsSteamFolder(s.SteamFolder) ? s.SteamFolder : null,
        Cs2Folder = Game.SteamLocator.IsCs2Folder(s.Cs2Folder) ? s.Cs2Folder : null,
    };
}
