/*
 * Decides whether a window acts as an overlay on the game. Overlay style bits, covering most of
 * the game's box and an owner without a trusted signature must all hold together. System UI hosts
 * are recognised separately, by both file name and directory.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// A window that sits over the game can draw whatever it likes there. A topmost window alone
/// is how ordinary game toolbars and overlays are built, and a transparent one is how their
/// click-through regions are built, so the style bits are not enough alone.
/// </summary>
public static class OverlayRules
{
    /// <summary>Owners that draw the system UI the user is looking at.</summary>
    public static readonly IReadOnlyList<string> SystemUiHosts = ["dwm.exe", "explorer.exe", "ShellExperienceHost.exe", "ApplicationFrameHost.exe", "GameBar.exe", "GameBarFTServer.exe", "StartMenuExperienceHost.exe", "SearchHost.exe", "TextInputHost.exe", "ctfmon.exe"];

    public const long WsExTopmost = 0x00000008;
    public const long WsExTransparent = 0x00000020;
    public const long WsExLayered = 0x00080000;

    /// <summary>Share of the game's area another window must cover to be drawn over it rather than next to it.</summary>
    public const double MinCover = 0.60;

    /// <summary>
    /// Topmost is required, plus at least one of transparent or layered; topmost alone does not
    /// match.
    /// </summary>
    public static bool HasOverlayStyle(long exStyle) =>
        (exStyle & WsExTopmost) != 0 && (exStyle & (WsExTransparent | WsExLayered)) != 0;

    public static bool Covers(Box window, Box game)
    {
        // An empty or inverted game box never counts as covered.
        if (game.Area <= 0)
        {
            return false;
        }

        var covered = window.OverlapWith(game);
        // Example: a 100 by 100 game box needs at least 6000 covered pixels.
        return covered >= game.Area * MinCover;
    }

    /// <summary>
    /// A topmost, transparent or layered window that covers the game's window and whose
    /// owning process does not have a trusted signature.
    /// </summary>
    public static bool Suspicious(long exStyle, Box window, Box game, SignatureState owner) =>
        HasOverlayStyle(exStyle) && Covers(window, game) && owner.NotTrusted();

    /// <summary>Whether the path is a known system UI host under the Windows or WindowsApps directory.</summary>
    public static bool IsSystemUiHost(string? path, string windowsDir, string windowsAppsDir)
    {
        // The file name must match case-insensitively and the path must lie under either
        // directory, so a same-named executable elsewhere fails.
        return path is not null
            && SystemUiHosts.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            && (Paths.IsUnder(path, windowsDir) || Paths.IsUnder(path, windowsAppsDir));
    }
}
