namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// A named cheat: whole phrases matched against the chosen identity fields, and optional
/// SHA-256 hashes of its files.
/// </summary>
public sealed record CheatSignature(
    string Name,
    IReadOnlyList<string> Phrases,
    IdentityField Fields = IdentityField.All,
    IReadOnlyList<string>? Sha256 = null);
