/*
 * Flags a process whose file name is a core Windows process name when it runs outside the Windows
 * folder without a trusted signature.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// Windows ships its own processes; anything else wearing one of those names in a
/// path other than the Windows folder is impersonating a core process to pass as one.
/// The name alone proves nothing — the proof is the place.
/// </summary>
public static class MasqueradeRules
{
    /// <summary>
    /// A null name is rejected before the case-insensitive lookup.
    /// </summary>
    public static bool IsCoreName(string fileName) => fileName != null && CoreProcesses.Contains(fileName, StringComparer.OrdinalIgnoreCase);

    /// <summary>Unknown signature is not grounds on its own — many legitimate tools ship unsigned.</summary>
    public static bool Suspicious(string path, string windowsDir, SignatureState signer)
    {
        // A blank path, or a file name not in CoreProcesses, is never flagged.
        if (string.IsNullOrWhiteSpace(path) || !IsCoreName(Path.GetFileName(path)))
        {
            return false;
        }

        // Both conditions must hold: a trusted svchost.exe under C:\Tools passes, and so does an
        // unsigned one under the Windows folder.
        return !Paths.IsUnder(path, windowsDir) && Signatures.NotTrusted(signer);
    }

    /// <summary>
    /// Only the file name is compared, and case is ignored, so SvcHost.EXE matches.
    /// </summary>
    public static readonly IReadOnlyList<string> CoreProcesses =
    [
        "svchost.exe", "csrss.exe", "lsass.exe", "winlogon.exe", "smss.exe", "wininit.exe",
        "services.exe", "spoolsv.exe", "dllhost.exe", "taskhostw.exe", "conhost.exe",
        "fontdrvhost.exe", "runtimebroker.exe", "sihost.exe", "audiodg.exe",
    ];
}
