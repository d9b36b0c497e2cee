/*
 * Watches one server for a free slot and joins it through Steam. Start cancels any earlier watch,
 * records the server and start time, and launches RunAsync in the background with its own
 * cancellation token. RunAsync polls with the query delegate, updates LastPlayers and LastMax, and
 * ends the watch through Finish, while Cancel ends it from outside. Set is the one place State
 * changes, and it raises Changed each time, so listeners see Waiting, Connecting and the final
 * state in order.
 */
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Net;

namespace Selsatro.Launcher.Game;

/// <summary>
/// Auto-joins when a server opens a slot: polls the server's A2S until there is room,
/// hands off to Steam once, then goes quiet.
/// </summary>
/// <remarks>
/// The <c>connect</c> and <c>query</c> delegates can be injected for tests.
/// </remarks>
public sealed class QueueService
{
    /// <summary>How often to look.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(3);

    /// <summary>How long to wait before giving up on one server.</summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Non-null exactly while a watch runs. Each watch gets a fresh source, so cancelling it stops
    /// only that watch's loop.
    /// </summary>
    CancellationTokenSource? _cts;

    /// <summary>The server being queued for.</summary>
    public PublicServer? Server { get; private set; }

    /// <summary>When the current watch began.</summary>
    public DateTimeOffset StartedAt { get; private set; }

    /// <summary>The current state.</summary>
    public QueueState State { get; private set; }

    /// <summary>The latest seen fill, or null before the first poll.</summary>
    public int? LastPlayers { get; private set; }

    /// <summary>The latest seen capacity, or null before the first poll.</summary>
    public int? LastMax { get; private set; }

    /// <summary>Raised on every state change and every fresh reading, on a background thread —  hop to UI.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether a watch is running.</summary>
    public bool Active => _cts is not null;

    /// <summary>Whether A2S shows an open slot. A server that does not publish its capacity is NEVER room — reporting 0/0 is a server that is not saying, not an empty one, and queueing on it would join nothing ever.</summary>
    internal static bool HasRoom(A2sInfo? info) => info is not null && info.MaxPlayers > 0 && info.Players < info.MaxPlayers;

    /// <summary>Begins watching <paramref name="server"/>; replaces any earlier watch.</summary>
    /// <param name="connect">How a room is taken - Steam connect by default; injected for tests.</param>
    /// <param name="query">How a server is asked - A2S by default; injected for tests.</param>
    public void Start(
        PublicServer server,
        Func<PublicServer, bool>? connect = null,
        Func<string, int, CancellationToken, Task<A2sInfo?>>? query = null)
    {
        // Cancelling first means a replaced watch ends with a Cancelled change event before the
        // new one reports Waiting.
        Cancel();
        if (server.Endpoint is not (var host, var port))
        {
            // A server without a host and port starts nothing; any previous watch is already gone,
            // so Active is false.
            return;
        }

        CancellationTokenSource cts = new();
        _cts = cts;
        Server = server;
        StartedAt = DateTimeOffset.UtcNow;
        Set(QueueState.Waiting);

        connect ??= SteamGame.Connect;
        query ??= static (h, p, c) => A2s.QueryAsync(h, p, c);
        // Not awaited: Start returns at once, and the loop reports only through State and Changed.
        _ = RunAsync(host, port, server, connect, query, cts.Token);
    }

    /// <summary>The polling loop: re-confirms an open slot with a fresh reading 1 s later before the Steam hand-off, fails a server after 20 consecutive misses, gives up after <see cref="GiveUpAfter"/>, and stops quietly on cancellation.</summary>
    async Task RunAsync(string host, int port, PublicServer server, Func<PublicServer, bool> connect, Func<string, int, CancellationToken, Task<A2sInfo?>> query, CancellationToken ct)
    {
        int misses = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Measured from StartedAt, so the 30 minutes include time spent in queries and
                // delays.
                if (DateTimeOffset.UtcNow - StartedAt > GiveUpAfter)
                {
                    Finish(QueueState.GaveUp);
                    return;
                }

                A2sInfo? info = await query(host, port, ct);
                // A reading that comes back after this watch was cancelled or replaced is dropped,
                // so it cannot end or overwrite the watch that took its place.
                ct.ThrowIfCancellationRequested();
                if (info is null)
                {
                    // A reading resets the count, so only 20 failures in a row end the watch; with
                    // 3 s between polls, that is about a minute of silence plus query time.
                    if (++misses >= 20)
                    {
                        Finish(QueueState.Unreachable);
                        return;
                    }
                }
                else
                {
                    misses = 0;
                    LastPlayers = info.Players;
                    LastMax = info.MaxPlayers;
                    Changed?.Invoke(this, EventArgs.Empty);

                    // With 9 of 10 players this passes; with 10 of 10 it does not.
                    if (HasRoom(info))
                    {
                        await Task.Delay(1000, ct); // re-check so a slot that just closed is not joined
                        // The second reading must show room too. It is not stored in LastPlayers,
                        // and if it fails or shows a full server, the loop falls through to the
                        // normal 3 s wait.
                        if (HasRoom(await query(host, port, ct)))
                        {
                            ct.ThrowIfCancellationRequested();
                            Set(QueueState.Connecting);
                            // Connecting is raised before connect runs, and Connected by Finish on
                            // success; a false from connect ends the watch as Cancelled.
                            Finish(connect(server) ? QueueState.Connected : QueueState.Cancelled);
                            return;
                        }
                    }
                }

                await Task.Delay(Every, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Stops the watch.</summary>
    public void Cancel()
    {
        if (_cts is null)
        {
            return;
        }

        // The token is cancelled before the source is disposed, so the loop's pending Delay throws
        // and the loop exits quietly through its catch.
        _cts.Cancel();
        _cts.Dispose();
        _cts = null;
        // Runs after _cts is cleared, so a Changed handler already sees Active as false.
        Set(QueueState.Cancelled);
    }

    /// <summary>Ends the watch with its own outcome.</summary>
    void Finish(QueueState state)
    {
        // No Cancel here: the loop returns right after Finish, so nothing else waits on the token.
        _cts?.Dispose();
        _cts = null;
        Set(state);
    }

    /// <summary>Assigns State and raises Changed.</summary>
    void Set(QueueState state)
    {
        State = state;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
