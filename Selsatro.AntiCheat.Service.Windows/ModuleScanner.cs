/*
 * Scans the modules loaded into the game process, one snapshot at least 15 seconds apart, and
 * checks each module with a path-based signature check.
 */
using System.ComponentModel;
using System.Diagnostics;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

/// <summary>
/// Examines the modules loaded into the game process.
/// </summary>
public sealed class ModuleScanner(Func<string, SignatureState>? signer = null, IReadOnlyList<string>? gameFolders = null) : ILayer2Scanner, IBlindAware
{
    private const int ErrorAccessDenied = 5;

    /// <summary>
    /// Defaults to Authenticode.Check when no signer is given.
    /// </summary>
    private readonly Func<string, SignatureState> _signer = signer ?? Authenticode.Check;

    public bool Blind { get; private set; }

    public string Name => "modules";
    public bool NeedsGame => true;

    // A module snapshot of the game is taken under its loader lock, so this scanner runs at most once every 15 seconds.
    public TimeSpan MinGap => TimeSpan.FromSeconds(15);

    /// <summary>
    /// An unsigned module in the game's own folder, one outside every trusted folder that is not
    /// signed by anyone trusted, or one named like a known cheat is reported. While the running game
    /// refuses the snapshot the scanner is Blind and reports nothing.
    /// </summary>
    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        int pid = context.GamePid!.Value;
        List<Win32.ModuleEntry> modules;
        try
        {
            modules = Win32.ModuleEntries(pid);
            Blind = false;
        }
        catch (Win32Exception e)
        {
            // Refused by a game that still runs: blind. Any other failure (the game went away) is
            // the monitor's to excuse.
            Blind = e.NativeErrorCode == ErrorAccessDenied && StillRunning(pid);
            if (!Blind) throw;
            return [];
        }

        var steam = SteamFolders.Roots();
        var trusted = ModuleRules.TrustedDirs(SystemFolders.Windows, SystemFolders.ProgramFiles, steam);
        var game = gameFolders ?? GameFiles.Installs(steam);
        foreach (var module in modules)
        {
            // The game's folder sits under a Steam root, so its modules are judged by the game-folder
            // rule; elsewhere the signer is only asked about modules outside the trusted folders.
            // The module lives inside the game, so there is no process of its own to close.
            if (ModuleRules.CarriesCheatName(module.Path)
                || (game.Any(d => Paths.IsUnder(module.Path, d))
                    ? ModuleRules.SuspiciousInGameFolder(module.Path, game, _signer(module.Path))
                    : !ModuleRules.InTrustedLocation(module.Path, trusted)
                      && ModuleRules.Suspicious(module.Path, trusted, _signer(module.Path))))
                return [new Detection("unsigned_game_module", [])];
        }
        return [];
    }

    /// <summary>
    /// GetProcessById throws ArgumentException for a pid that is gone. Access or state failures
    /// throw InvalidOperationException or Win32Exception. All of these read as not running.
    /// </summary>
    private static bool StillRunning(int pid)
    {
        try
        {
            using var live = Process.GetProcessById(pid);
            return !live.HasExited;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

}
