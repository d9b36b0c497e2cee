/*
 * Matches loaded driver file names and filter names against fixed lists, ignoring case, and every
 * check returns false for null or blank input rather than throwing.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// Drivers worth knowing about when they are loaded. File names only here -
/// the path is not compared.
/// </summary>
public static class DriverRules
{
    /// <summary>
    /// Entries are bare lowercase file names, because Matches reduces a full path to its file name
    /// before comparing.
    /// </summary>
    public static readonly IReadOnlyList<string> Vulnerable =
    [
        "kprocesshacker.sys", "mhyprot2.sys", "gdrv.sys", "dbutil_2_3.sys",
        "rtcore64.sys", "iqvw64e.sys", "pvextool.sys", "speedfan.sys",
        "eneio.sys", "blackbone.sys", "capcom.sys", "asio3.sys", "asmmap64.sys",
        "atillk64.sys", "directio64.sys", "physmem.sys", "lha.sys",
        "ntiolib_x64.sys", "dbk64.sys", "dbk32.sys", "gmer64.sys",
        "amifldrv64.sys", "bs_def64.sys", "bs_hwmio64.sys", "zam64.sys",
        "viragt64.sys",
    ];

    /// <summary>Keyboard/mouse filter drivers - the macro base.</summary>
    public static readonly IReadOnlyList<string> Macro =
        ["interception.sys", "keyboard.sys", "mouse.sys"];

    /// <summary>
    /// Compared with each filter name after trimming, ignoring case, so " Mouse " matches while a
    /// longer name that merely contains mouse does not.
    /// </summary>
    public static readonly IReadOnlyList<string> MacroFilterNames = ["mouse", "keyboard"];

    /// <summary>Whether a driver file is on the vulnerable list.</summary>
    public static bool IsVulnerable(string? driverFile) => Matches(driverFile, Vulnerable);

    public static bool IsMacroDriver(string? driverFile) => Matches(driverFile, Macro);

    public static bool HasMacroFilter(IEnumerable<string>? filters) =>
        filters?.Any(f => MacroFilterNames.Contains(f.Trim(), StringComparer.OrdinalIgnoreCase)) == true;

    /// <summary>Whether any entry in a driver list is one on the vulnerable list.</summary>
    public static bool AnyVulnerable(IEnumerable<string> driverFiles) => driverFiles.Any(IsVulnerable);

    public static bool AnyMacro(IEnumerable<string> driverFiles) => driverFiles.Any(IsMacroDriver);

    /// <summary>
    /// Trim runs before Path.GetFileName so padding around a path cannot spoil the file name; for
    /// example D:\drv\GDRV.SYS matches gdrv.sys.
    /// </summary>
    static bool Matches(string? file, IReadOnlyList<string> names) =>
        !string.IsNullOrWhiteSpace(file)
        && names.Contains(Path.GetFileName(file.Trim()), StringComparer.OrdinalIgnoreCase);
}
