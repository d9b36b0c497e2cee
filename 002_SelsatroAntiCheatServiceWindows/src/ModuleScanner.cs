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
