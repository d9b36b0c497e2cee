/*
 * Holds the player's launcher preferences as an immutable record that SettingsStore loads, cleans
 * and saves. The property initializers are the defaults. They apply on a first run and for any
 * property missing from the stored JSON. Changes are made with with-expressions, which produce new
 * copies.
 */
namespace Selsatro.Launcher;

/// <summary>Everything the player-facing shell remembers between launches.</summary>
public sealed record LauncherSettings
{
    public string Language { get; init; } = "fa";
    /// <summary>
    /// SettingsStore writes this enum as a camelCase string, and it accepts a number when reading.
    /// </summary>
    public ThemeChoice Theme { get; init; } = ThemeChoice.System;

    /// <summary>Off by default.</summary>
    public bool StartWithWindows { get; init; }

    /// <summary>The X button hides to the tray instead of quitting.</summary>
    public bool CloseToTray { get; init; } = true;

    public bool Sounds { get; init; } = true;
    public bool MvpMusic { get; init; } = true;
    public bool MvpOthers { get; init; } = true;
    /// <summary>
    /// Clean does not limit this number, so code that reads it must expect any integer.
    /// </summary>
    public int MvpVolume { get; init; } = 60;

    /// <summary>stable | beta — which update channel to follow.</summary>
    public string UpdateChannel { get; init; } = "stable";

    public string? LastServerId { get; init; }
    /// <summary>
    /// When saved, Clean keeps only valid GUID strings here, with duplicates removed and no more
    /// than 50 entries.
    /// </summary>
    public IReadOnlyList<string> Favorites { get; init; } = Array.Empty<string>();

    public WindowBounds? WindowBounds { get; init; }

    /// <summary>null = the build default API.</summary>
    public string? ApiBase { get; init; }

    /// <summary>The first close-to-tray, once — so the player learns the game didn't quit.</summary>
    public bool TrayHintShown { get; init; }

    /// <summary>The newest news item the launcher has shown. A notice, not a read-tracker.</summary>
    public DateTimeOffset? LastNewsAt { get; init; }

    /// <summary>Overrides: null = auto-detect.</summary>
    public string? SteamFolder { get; init; }
    /// <summary>
    /// Like SteamFolder, this is kept only when SettingsStore.Clean's folder check accepts it;
    /// otherwise it becomes null.
    /// </summary>
    public string? Cs2Folder { get; init; }
}

/// <summary>
/// Stores window position and size. Maximized records whether the window was maximized.
/// </summary>
public sealed record WindowBounds(double Left, double Top, double Width, double Height, bool Maximized);
