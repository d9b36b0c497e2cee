/*
 * Sends the signed-in player's presence and anti-cheat state to the server on a loop. RunAsync
 * sends a beat, then waits for either the 30-second period or a Poke. Before the next pass it
 * enforces a 5-second minimum gap after the last attempt. Each successful reply updates Last,
 * ClockOffset and the anti-cheat client's server reasons, and then raises Answered. ByeAsync is a
 * separate, time-limited call for shutdown.
 */
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>Launcher heartbeat: online/ingame presence plus anti-cheat telemetry,
/// every 30 s while signed in. A poke wakes the loop early, at most one beat per 5 s.</summary>
public sealed class PresenceService
{
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(5);

    private readonly ApiClient _api;
    private readonly IAntiCheatClient _antiCheat;
    private readonly Func<bool> _playing;
    /// <summary>
    /// The maximum count of 1 merges any number of pokes made during one wait into a single early
    /// wake-up.
    /// </summary>
    private readonly SemaphoreSlim _poke = new(0, 1);
    /// <summary>
    /// Starting at MinValue means the very first beat never waits for the gap.
    /// </summary>
    private DateTimeOffset _lastBeat = DateTimeOffset.MinValue;

    public PresenceService(ApiClient api, IAntiCheatClient antiCheat, Func<bool> playing)
    {
        _api = api;
        _antiCheat = antiCheat;
        _playing = playing;
    }

    /// <summary>Wake the loop ASAP (e.g. right after the game closes).</summary>
    public void Poke()
    {
        // The count check skips most redundant releases. The catch covers a race where another
        // thread releases first.
        if (_poke.CurrentCount == 0)
        {
            try { _poke.Release(); }
            catch (SemaphoreFullException) { }
        }
    }

    public HeartbeatReply? Last { get; private set; }

    /// <summary>Skew: server clock - local clock.</summary>
    public TimeSpan? ClockOffset { get; private set; }

    /// <summary>Raised on every reply.</summary>
    public event EventHandler<HeartbeatReply>? Answered;

    public async Task<HeartbeatReply?> BeatAsync(CancellationToken ct)
    {
        var r = await _api.PostAsync<HeartbeatReply>(
            "/api/launcher/heartbeat",
            new
            {
                version = AppVersion.Text,
                acState = _antiCheat.Wire, playing = _playing(),
                acReasons = _antiCheat.Reasons,
                acVersion = _antiCheat.Status?.Version,
                acHwid = _antiCheat.Status?.Hwid,
            }, ct, auth: true);
        // The time is recorded before success is checked, so failed attempts also count toward the
        // minimum gap.
        _lastBeat = DateTimeOffset.UtcNow;
        // A failed reply leaves Last and ClockOffset at their previous values.
        if (!r.Ok) return null;
        Last = r.Value;
        _antiCheat.ApplyServer(r.Value.AcReasons ?? Array.Empty<string>());
        // The local clock is read after the reply arrives, so the offset includes the request's
        // travel time.
        ClockOffset = r.Value.ServerTime - DateTimeOffset.UtcNow;
        // Handlers run on the thread that called BeatAsync, before the reply is returned.
        Answered?.Invoke(this, r.Value);
        return r.Value;
    }

    /// <summary>Clear presence on a clean close.</summary>
    public async Task ByeAsync()
    {
        try
        {
            // Shutdown waits at most 2.5 seconds for this call, and a timeout or network error is
            // ignored.
            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(2.5));
            await _api.PostAsync<Empty>("/api/launcher/bye", null, t.Token, auth: true);
        }
        catch (Exception e) when (e is OperationCanceledException or HttpRequestException)
        {
        }
    }

    public async Task RunAsync(Func<bool> signedIn, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // While signed out, no beat is sent, but the loop keeps waiting so that it resumes
                // after a sign-in.
                if (signedIn())
                {
                    // Errors other than cancellation are logged, and the loop goes on.
                    try { await BeatAsync(ct); }
                    catch (Exception e) when (e is not OperationCanceledException)
                    { Log.Warn("heartbeat failed", e); }
                }
                await _poke.WaitAsync(Every, ct);
                // If a poke comes 2 s after the last beat, this waits 3 s more. After a full
                // 30-second wait, wait is negative and there is no delay.
                var wait = MinGap - (DateTimeOffset.UtcNow - _lastBeat);
                if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
