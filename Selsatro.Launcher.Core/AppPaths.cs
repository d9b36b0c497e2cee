/*
 * Derives every per-user file and folder location from one root under the local application data
 * folder. Each path is computed again from Root on every read, so UseRoot redirects all of them at
 * once.
 */
namespace Selsatro.Launcher;

/// <summary>Per-user local paths. Survives a reinstall, unlike the install folder.</summary>
public static class AppPaths
{
    /// <summary>
    /// Root is set once when the class is first used. Only UseRoot can change it later.
    /// </summary>
    public static string Root { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalraZo");

    public static string Settings => Path.Combine(Root, "settings.json");
    public static string Session => Path.Combine(Root, "session.bin");
    public static string ProfileCache => Path.Combine(Root, "profile.json");
    public static string Logs => Path.Combine(Root, "logs");
    public static string Cache => Path.Combine(Root, "cache");
    public static string Updates => Path.Combine(Root, "update");

    /// <summary>Tests only.</summary>
    internal static void UseRoot(string root) => Root = root;
}
