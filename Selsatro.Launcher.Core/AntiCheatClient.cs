/*
 * Asks the local anti-cheat checker for its status on a timer and turns that status into trust
 * verdicts for each kind of server. RunAsync calls AskOnceAsync once at the start and then on
 * every tick. An answer goes to Take, which replaces Status. When nothing answers, a miss is
 * counted, and a made-up "service_down" status is taken only once enough misses have run in a row.
 * For merges the checker's findings with the reasons the server sent through ApplyServer and
 * passes them to Policy.Decide. Changed fires when either source really changes.
 */
using Selsatro.AntiCheat;

namespace Selsatro.Launcher;

/// <summary>Keeps the checker's report and the verdict read from it together, and tells the panel when
/// the verdict changes.</summary>
public sealed class AntiCheatClient : IAntiCheatClient
{
    /// <summary>
    /// A run of unanswered questions counts here. Misses one to four only log, on the first one.
    /// The fifth and every later miss takes the "service_down" status.
    /// </summary>
    public const int MissedBeforeDown = 5;
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(3);
    private static readonly int FirstAskMs = 35000;

    private readonly Func<bool> installed;
    private readonly Func<bool>? ensureRunning;
    private readonly TimeSpan every;

    /// <summary>
    /// Server reasons after filtering to ServerOnly and removing duplicates, in first-seen order.
    /// They start empty.
    /// </summary>
    private IReadOnlyList<string> serverReasons = Array.Empty<string>();
    /// <summary>
    /// Is zero only until the first question is sent, so only that question gets FirstAskMs.
    /// </summary>
    private int asked;
    /// <summary>
    /// Any answer resets this to zero, so only an unbroken run of misses reaches MissedBeforeDown.
    /// </summary>
    private int missed;

    public AntiCheatClient(Func<bool> installed, Func<bool>? ensureRunning = null, TimeSpan? every = null)
    {
        this.installed = installed;
        this.ensureRunning = ensureRunning;
        this.every = every ?? Every;
    }

    public StatusMessage? Status { get; private set; }

    private IEnumerable<Finding> ServerFindings =>
        serverReasons.Select(r => new Finding(r, Selsatro.AntiCheat.CheckResult.Bad));

    public void ApplyServer(IReadOnlyList<string> reasons)
    {
        var set = reasons.Where(r => Selsatro.AntiCheat.Reasons.ServerOnly.Contains(r)).Distinct(StringComparer.Ordinal).ToList();
        // The comparison depends on order, so ["a","b"] followed by ["b","a"] still replaces the
        // list and raises Changed.
        if (set.SequenceEqual(serverReasons, StringComparer.Ordinal)) return;
        serverReasons = set;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public bool Installed => installed();

    /// <summary>
    /// Before the first status arrives this gives "starting". After that it gives the Public
    /// verdict's wire value.
    /// </summary>
    public string Wire => !Installed
        ? "not_installed"
        : Status is null ? "starting" : For(ServerKind.Public).Wire;

    public IReadOnlyList<string> Reasons
    {
        get
        {
            var v = For(ServerKind.Public);
            // Drops server-only reasons again, since For mixed them in. The result holds only what
            // the checker itself reported, and a reason found in both Reasons and Advice shows up
            // twice.
            return v.Reasons.Concat(v.Advice).Where(r => !Selsatro.AntiCheat.Reasons.ServerOnly.Contains(r)).ToList();
        }
    }

    public Verdict For(ServerKind kind)
    {
        if (!Installed) return Verdicts.NotInstalled(DateTimeOffset.UtcNow);
        var status = Status;
        if (status is null) return Verdict.Checking(DateTimeOffset.UtcNow);
        var all = new List<Finding>();
        all.AddRange(status.Findings);
        // Every server reason becomes a Bad finding, placed after the checker's own findings. The
        // verdict carries the checker's time, not the current time.
        all.AddRange(ServerFindings);
        return Policy.Decide(all, kind, status.At);
    }

    public event EventHandler? Changed;

    /// <summary>Asks right away, then again on every tick until cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(every);
        try
        {
            // The do-while sends the first question at once instead of waiting for the first tick.
            do
                await AskOnceAsync(ct);
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
    }

    private async Task AskOnceAsync(CancellationToken ct)
    {
        // Nothing is counted while the checker is not installed, so the first question after
        // installation still gets the long first wait.
        if (!Installed) return;
        try
        {
            // The result of ensureRunning is ignored; the question is asked either way.
            ensureRunning?.Invoke();
            var answer = await StatusPipe.AskAsync(DateTimeOffset.UtcNow, ct, asked++ == 0 ? FirstAskMs : 2000);
            missed = answer is null ? missed + 1 : 0;
            if (answer is null)
            {
                if (missed < MissedBeforeDown)
                {
                    if (missed == 1) Log.Warn("anti-cheat checker did not answer");
                    return;
                }

                // Logs only when the count hits the limit exactly. Later misses still fall through
                // and take "service_down" again without logging.
                if (missed == MissedBeforeDown) Log.Warn("anti-cheat checker is down");
            }

            // The made-up status always has the same version and findings. Repeated misses
            // therefore pass Same in Take and refresh Status without raising Changed.
            Take(answer ?? new StatusMessage("0.0.0",
                new[] { new Finding("service_down", Selsatro.AntiCheat.CheckResult.Bad) }, null, DateTimeOffset.UtcNow));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Other failures are logged and leave Status alone, and the loop carries on at the
            // next tick.
            Log.Warn("anti-cheat question failed", e);
        }
    }

    internal void Take(StatusMessage fresh)
    {
        if (Status is null || !Same(Status, fresh))
        {
            Status = fresh;
            // This log line uses only the checker's findings. Server reasons are left out.
            Log.Info(Describe(Policy.Decide(fresh.Findings, ServerKind.Public, fresh.At),
                Policy.Decide(fresh.Findings, ServerKind.Mix, fresh.At)));
            Changed?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            // Keeping the fresh copy moves At forward even when the findings are unchanged, and
            // the panel is not notified.
            Status = fresh;
        }
    }

    public static string Describe(Verdict everywhere, Verdict mix)
    {
        // The output looks like "anti-cheat: public W1 [r1]; mix W2; advice [a1]". A bracket part
        // appears only when its list is not empty, and advice is merged from both verdicts without
        // duplicates.
        string Rules(IEnumerable<string> reasons) => string.Join(", ", reasons.Select(RuleIds.Label));
        var line = $"anti-cheat: public {everywhere.Wire}" +
                   $"{(everywhere.Reasons.Count > 0 ? " [" + Rules(everywhere.Reasons) + "]" : "")}; " +
                   $"mix {mix.Wire}" +
                   $"{(mix.Reasons.Count > 0 ? " [" + Rules(mix.Reasons) + "]" : "")}";
        var advice = everywhere.Advice.Concat(mix.Advice).Distinct(StringComparer.Ordinal).ToList();
        return advice.Count > 0
            ? $"{line}; advice [{Rules(advice)}]"
            : line;
    }

    /// <summary>Same version and the same findings in the same order.</summary>
    private static bool Same(StatusMessage a, StatusMessage b) =>
        a.Version == b.Version && a.Findings.Select(f => (f.Reason, f.Result))
            .SequenceEqual(b.Findings.Select(f => (f.Reason, f.Result)));
}

public static class Verdicts
{
    /// <summary>
    /// Untrusted with no reasons, so Reasons and Describe show nothing to explain it.
    /// </summary>
    public static Verdict NotInstalled(DateTimeOffset at) =>
        new(VerdictState.Untrusted, Array.Empty<string>(), at);
}
