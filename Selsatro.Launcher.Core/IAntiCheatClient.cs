/*
 * Sets out what the launcher needs from an anti-cheat client. NullAntiCheatClient is a do-nothing
 * version: it always reports not installed, keeps no server reasons, and its RunAsync finishes at
 * once.
 */
using Selsatro.AntiCheat;

namespace Selsatro.Launcher;

public interface IAntiCheatClient
{
    StatusMessage? Status { get; }
    bool Installed { get; }
    string Wire { get; }
    Verdict For(ServerKind kind);
    IReadOnlyList<string> Reasons { get; }
    void ApplyServer(IReadOnlyList<string> reasons);
    event EventHandler? Changed;
    Task RunAsync(CancellationToken ct);
}

public sealed class NullAntiCheatClient : IAntiCheatClient
{
    public StatusMessage? Status => null;
    public bool Installed => false;
    public string Wire => "not_installed";
    public Verdict For(ServerKind kind) => Verdicts.NotInstalled(DateTimeOffset.UtcNow);
    public IReadOnlyList<string> Reasons => Array.Empty<string>();
    public void ApplyServer(IReadOnlyList<string> reasons) { }
    /// <summary>
    /// Handlers are dropped as they are added, so this never raises Changed.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }
    public Task RunAsync(CancellationToken ct) => Task.CompletedTask;
}
