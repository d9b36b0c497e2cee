/*
 * Decides whether a handle to the game is suspicious. The handle must grant memory read or write,
 * and its holder must fail every trust check. Those checks go by pid, system name with location,
 * Steam name with signature and directory, and finally signature alone.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>A process that holds a handle to the game, with its path and signature state.</summary>
public sealed record Holder(int Pid, string? Path, SignatureState Signer);

/// <summary>Rules over a system-wide handle sweep.</summary>
public static class HandleRules
{
    // Literal bits rather than Windows.Win32 enum types, so the rule stays testable on any machine.
    public const uint ProcessVmRead = 0x0010;
    public const uint ProcessVmWrite = 0x0020;

    /// <summary>What separates a reader from a process that merely holds a handle.</summary>
    public static bool GrantsMemoryAccess(uint grantedAccess) =>
        (grantedAccess & (ProcessVmRead | ProcessVmWrite)) != 0;

    public static readonly IReadOnlyList<string> SystemNames = ["csrss.exe", "svchost.exe", "lsass.exe"];

    // Steam executables, trusted only when validly signed and inside a Steam directory.
    public static readonly IReadOnlyList<string> SteamNames = ["steam.exe", "steamwebhelper.exe", "steamservice.exe"];

    /// <summary>
    /// True when there is nothing here to report: a system pid, ours, a system process
    /// under System32, a validly signed Steam executable in a Steam directory, or any
    /// process with a trusted signature.
    /// </summary>
    public static bool IsTrusted(Holder holder, IReadOnlySet<int> ownPids, string? windowsDir, IReadOnlyList<string> steamDirs)
    {
        // Pids 0 through 4 and the guard's own pids are trusted without further checks.
        if (holder.Pid <= 4 || ownPids.Contains(holder.Pid))
        {
            return true;
        }

        if (holder.Path is null)
        {
            // Without a path only the signature can vouch for the process.
            return !holder.Signer.NotTrusted();
        }

        var name = Path.GetFileName(holder.Path);
        // Both the name and a location under System32 of the given Windows directory are required;
        // a same-named file elsewhere, or with no Windows directory known, falls through to the later checks.
        if (SystemNames.Contains(name, StringComparer.OrdinalIgnoreCase) && windowsDir is not null
            && Paths.IsUnder(holder.Path, Path.Combine(windowsDir, "System32")))
        {
            return true;
        }

        // Requires a valid signature (Valve is allow-listed, so Trusted counts too); a Steam name that fails any part here still reaches the general
        // signature check below.
        if (SteamNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            && holder.Signer is SignatureState.Valid or SignatureState.Trusted
            && steamDirs.Any(d => Paths.IsUnder(holder.Path, d)))
        {
            return true;
        }

        // Any state that NotTrusted does not flag counts as trusted here.
        return !holder.Signer.NotTrusted();
    }

    /// <summary>
    /// The whole rule, over pure data: a handle granting memory access held by a process
    /// that is not trusted.
    /// </summary>
    public static bool Suspicious(uint grantedAccess, Holder holder,
        IReadOnlySet<int> ownPids, string windowsDir, IReadOnlyList<string> steamDirs) =>
        GrantsMemoryAccess(grantedAccess) && !IsTrusted(holder, ownPids, windowsDir, steamDirs);
}
