using Selsatro.AntiCheat;
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>The anti-cheat as the panel sees it.</summary>
public interface IAntiCheatClient
{
    /// <summary>The status the anti-cheat last reported.</summary>
    StatusMessage Status { get; }

    /// <summary>Whether the anti-cheat is there to be asked.</summary>
    bool Installed { get; }

    /// <summary>The wire text of the status last reported.</summary>
    string Wire { get; }

    /// <summary>The verdict for a kind of server.</summary>
    Verdict For(ServerKind kind);

    /// <summary>The reasons the server gave — shown when the panel says why.</summary>
    IReadOnlyList<string> Reasons { get; }

    /// <summary>Takes the reasons the server gave.</summary>
    void ApplyServer(IReadOnlyList<string> reasons);

    /// <summary>Fires when anything the panel shows has changed.</summary>
    event EventHandler? Changed;

    /// <summary>Asks until told to stop.</summary>
    Task RunAsync(CancellationToken ct);
}
