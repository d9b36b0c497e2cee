/*
 * What a build of the launcher is pointed at: the site and API address used when settings.json
 * names no apiBase, and whether this is a local (Debug) build.
 */
namespace Selsatro.Launcher;

public static class BuildInfo
{
    /// <summary>The API every call goes to unless LauncherSettings.ApiBase says otherwise.</summary>
    public static Uri Api { get; } = new("https://selsatro.example/");

    /// <summary>The web site the launcher opens pages on.</summary>
    public static Uri Site { get; } = new("https://selsatro.example/");

#if DEBUG
    public static bool IsLocal => true;
#else
    public static bool IsLocal => false;
#endif
}
