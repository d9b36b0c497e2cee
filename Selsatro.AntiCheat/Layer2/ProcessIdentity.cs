namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// What a process says about itself: what it wrote into its own binary, what it chose to
/// put on its own windows, and whether its signature is valid.
/// </summary>
public sealed record ProcessIdentity(
    string FileName,
    string? OriginalFilename,
    string? Description,
    string? Product,
    IReadOnlyList<string> WindowText,
    bool ValidlySigned);
