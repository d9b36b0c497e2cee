/*
 * Judges a game file's signature result. Tampered applies rules by SignatureState, and IsValve
 * turns a signer subject into the signedByValve flag that Tampered expects. Any file with an
 * invalid signature is tampered, while only names in Core get the stricter unsigned and non-Valve
 * checks.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// A cheat may rewrite the files the game will load. The signal is the game's own
/// core files carrying no signature, or one that is not the game maker's.
/// </summary>
public static class GameFileRules
{
    /// <summary>
    /// An invalid signature is tampering on any file; a core file is also tampered when it
    /// is unsigned, or not trusted and not signed by Valve.
    /// </summary>
    /// <param name="fileName">The file's own identity name as captured.</param>
    /// <param name="state">What the verifier concluded about the file.</param>
    /// <param name="signedByValve">The signer is a Valve subject.</param>
    public static bool Tampered(string fileName, SignatureState state, bool signedByValve)
    {
        // Invalid is tested first, so it flags even a file outside Core.
        if (state == SignatureState.Invalid)
        {
            return true;
        }
        // Names are compared ignoring case; any other non-Core file passes whatever its state.
        if (!Core.Contains(fileName, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        // Example: client.dll Unsigned gives true, Otherwise with a Valve signer gives false, and
        // any state other than Invalid, Unsigned or Otherwise gives false.
        return state == SignatureState.Unsigned
               || (state == SignatureState.Otherwise && !signedByValve);
    }

    /// <summary>Whether the verifier's signer text describes a Valve signature at all.</summary>
    public static bool IsValve(string? signerSubject)
        => signerSubject is not null
           && (signerSubject.Contains("O=Valve Corp", StringComparison.OrdinalIgnoreCase)
               || signerSubject.Contains("CN=Valve Corp", StringComparison.OrdinalIgnoreCase));

    /// <summary>Source 2's own core — what every cheat for this engine has to replace.</summary>
    public static readonly IReadOnlyList<string> Core =
    [
        "cs2.exe", "engine2.dll", "client.dll", "server.dll", "tier0.dll",
        "inputsystem.dll", "networksystem.dll", "materialsystem2.dll", "steam_api64.dll"
    ];
}
