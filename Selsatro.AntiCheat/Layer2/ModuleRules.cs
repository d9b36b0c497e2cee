/*
 * Classifies loaded modules by where they sit and who signed them. TrustedDirs builds the folder
 * list that InTrustedLocation and Suspicious consume. A path counts as trusted only when it lies
 * under one of those folders and outside every writable Windows folder. SuspiciousInGameFolder
 * covers modules under a game folder and exempts the KnownUnsigned file names. CarriesCheatName
 * tests only the bare file name against CheatSignatures.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// Where a module may honestly live, and what is worth a look. The signal is the
/// <i>combination</i>: an unsigned module sitting in a folder no installer uses.
/// </summary>
public static class ModuleRules
{
    /// <summary>
    /// Folders a module may honestly live in. The Program Files entries arrive resolved
    /// from the OS rather than hard-coded, so a non-C: drive or a renamed installation
    /// cannot turn every legitimate module into a suspect.
    /// </summary>
    public static IReadOnlyList<string> TrustedDirs(
        string windowsDir, IEnumerable<string> programFiles, IEnumerable<string> steamDirs)
    {
        // The Windows folder always comes first, and it is the only entry taken without filtering.
        var dirs = new List<string> { windowsDir };
        // OfType drops null entries and Where drops empty ones, so an unresolved Program Files
        // folder simply adds nothing.
        dirs.AddRange(programFiles.OfType<string>().Where(p => p.Length > 0));
        // Steam folders are not filtered here, but Paths.IsUnder returns false for a null or blank
        // folder, so such an entry matches nothing.
        dirs.AddRange(steamDirs);
        return dirs;
    }

    /// <summary>
    /// The writable-folder test overrides the trusted one, so C:\Windows\Temp\x.dll is under
    /// C:\Windows and is still not trusted.
    /// </summary>
    public static bool InTrustedLocation(string modulePath, IReadOnlyList<string> trustedDirs)
        => trustedDirs.Any(d => Paths.IsUnder(modulePath, d)) && !InWritableWindowsFolder(modulePath);

    /// <summary>
    /// The folder is matched as a case-insensitive substring after slashes become backslashes, so
    /// it hits on any drive letter and at any depth.
    /// </summary>
    public static bool InWritableWindowsFolder(string modulePath)
        => WritableWindowsFolders.Any(f => modulePath.Replace('/', '\\').Contains(f, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Under <c>\Windows</c> does not mean safe. These folders can be written to without
    /// installing anything, so an unsigned module there is not a component; it has
    /// nothing to be a component of.
    /// </summary>
    public static readonly IReadOnlyList<string> WritableWindowsFolders =
    [
        @"\Windows\Temp\", @"\Windows\Tasks\", @"\Windows\Tracing\", @"\Windows\debug\",
        @"\Windows\System32\Tasks\", @"\Windows\SysWOW64\Tasks\",
        @"\Windows\System32\spool\drivers\color\", @"\Windows\Registration\CRMLog\",
        @"\Windows\System32\Com\dmp\",
    ];

    /// <summary>Modules that ship unsigned in a game's folder by design.</summary>
    public static readonly IReadOnlyList<string> KnownUnsigned = ["qtadvanceddocking-qt5.dll"];

    /// <summary>
    /// Unsigned and outside every trusted folder. A module in a game's own folder is
    /// judged by <see cref="SuspiciousInGameFolder"/> instead.
    /// </summary>
    public static bool Suspicious(string modulePath, IReadOnlyList<string> trustedDirs, SignatureState signer)
        => !InTrustedLocation(modulePath, trustedDirs) && Signatures.NotTrusted(signer);

    /// <summary>
    /// An unsigned module inside a game folder, unless it is one the game is known to
    /// ship unsigned.
    /// </summary>
    public static bool SuspiciousInGameFolder(string modulePath, IReadOnlyList<string> gameDirs, SignatureState signer)
        => gameDirs.Any(d => Paths.IsUnder(modulePath, d)) && Signatures.NotTrusted(signer)
           && !KnownUnsigned.Contains(Path.GetFileName(modulePath), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the module's file name alone matches a known cheat signature.</summary>
    public static bool CarriesCheatName(string modulePath)
    {
        // A path that ends in a separator yields an empty name, and the method then returns false
        // without a lookup.
        string file = Path.GetFileName(modulePath.Replace('/', '\\'));
        // The identity carries nothing but the file name, in both name fields, with no window text
        // and no valid signature.
        return file.Length > 0 && CheatSignatures.Find(
            new ProcessIdentity(file, file, null, null, [], false)) is not null;
    }
}
