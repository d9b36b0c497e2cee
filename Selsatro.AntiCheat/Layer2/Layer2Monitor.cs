/*
 * Runs each scanner once per Tick and skips a scanner when it needs a game that is missing or when
 * its MinGap has not passed. Each accepted reason has its sighting time recorded. Every Layer2
 * reason then becomes a Present or Absent finding, depending on whether it was seen within the
 * hold. Offenders of direct reasons are closed every round, while heuristic offenders are closed
 * only when Policy.Correlated returns a combination. Per-scanner failure counts and a blind-round
 * count decide when check_failed is added, and all of this state carries from one Tick to the next
 * on the same instance.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// What one scan of one area noticed.
/// Offenders are the OS pids the area pointed at.
/// </summary>
public sealed record Detection(string Reason, IReadOnlyList<int> Offenders);

/// <summary>
/// What one round looks at. GamePid is the process the guard is watching, or null when no
/// game process was found.
/// </summary>
public sealed record ScanContext(int? GamePid);

/// <summary>
/// One read at a time of an area of the machine. Each implementation owns its own interop;
/// the logic that judges what it returns is pure and tested without any of it.
/// </summary>
public interface ILayer2Scanner
{
    /// <summary>Stable id of the area.</summary>
    string Name { get; }

    /// <summary>
    /// One pass over the area. Throws when the reading itself could not be done.
    /// context.GamePid is the process the guard monitors, or null when no game process was found.
    /// </summary>
    IReadOnlyList<Detection> Scan(ScanContext context);

    /// <summary>Shortest gap between real scans.</summary>
    TimeSpan MinGap => TimeSpan.Zero;

    /// <summary>
    /// True when the area cannot be examined without the game running. When no game is
    /// found, the monitor skips the area for that round.
    /// </summary>
    bool NeedsGame { get; }
}

/// <summary>Closes nothing.</summary>
public sealed class NoCloser : IProcessCloser
{
    /// <summary>
    /// Always reports that nothing was closed, so a monitor built with it never increments Closed.
    /// </summary>
    public bool TryClose(int pid) => false;
}

/// <summary>
/// Runs areas on their own schedule, remembers for a while that one of them saw something,
/// and turns the combination into the findings set.
/// </summary>
public sealed class Layer2Monitor
{
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(3);

    /// <summary>How long a sighting holds the finding after the area stops saying it.</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(40);

    /// <summary>Consecutive failed scans of one area after which check_failed is reported.</summary>
    public const int FailuresBeforeReport = 10;

    /// <summary>Consecutive blind rounds while a game runs after which check_failed is reported.</summary>
    public const int BlindRoundsBeforeReport = 5;

    private readonly IReadOnlyList<ILayer2Scanner> _scanners;
    private readonly IProcessCloser _closer;
    private readonly Func<int?> _findGame;
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _hold;
    /// <summary>
    /// Maps a reason to its latest sighting; entries stay until overwritten, or are removed for
    /// game-bound reasons when no game is found.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastSeen;
    /// <summary>
    /// Counts consecutive failed scans per scanner name; a clean scan, an excused exception or a
    /// round skipped for lack of a game resets it to zero.
    /// </summary>
    private readonly Dictionary<string, int> _failures;
    /// <summary>
    /// Holds the time each scanner was last started, checked against its MinGap; it is set before
    /// the scan, so a scan that throws also waits out the gap.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastRun;
    private readonly Action<string, Exception?>? _onFailure;
    private readonly Action<string>? _onNote;

    /// <summary>How many closures succeeded since the guard started.</summary>
    public int Closed { get; private set; }

    public Layer2Monitor(
        IReadOnlyList<ILayer2Scanner> scanners,
        IProcessCloser closer,
        Func<int?> findGame,
        Func<DateTimeOffset>? now = null,
        TimeSpan? hold = null,
        Action<string, Exception?>? onFailure = null,
        Action<string>? onNote = null)
    {
        _scanners = scanners;
        _closer = closer;
        _findGame = findGame;
        // Defaults to UtcNow; a supplied clock lets the hold and the gaps run against fixed times.
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _hold = hold ?? Hold;
        _onFailure = onFailure;
        _onNote = onNote;
        _lastSeen = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        _failures = new Dictionary<string, int>(StringComparer.Ordinal);
        _lastRun = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    }

    /// <summary>One pass over every area, returned as the findings set the engine already knows how to score.</summary>
    public IReadOnlyList<Finding> Tick()
    {
        // One timestamp serves the whole pass, so every sighting and the hold comparison use the
        // same instant.
        var now = _now();
        var game = _findGame();
        // Offenders of direct reasons, closed this round whether or not findings correlate.
        var kill = new HashSet<int>();
        // Offenders of heuristic reasons, closed only when findings correlate.
        var held = new HashSet<int>();

        // Without a game, sightings of game-bound reasons are dropped at once instead of lingering
        // for the hold.
        if (game is null)
        {
            foreach (var reason in Policy.TiedToGame)
            {
                _lastSeen.Remove(reason);
            }
        }

        foreach (var area in _scanners)
        {
            if (area.NeedsGame && game is null)
            {
                _failures[area.Name] = 0;
                continue;
            }

            // Example: with a MinGap of 10 s and a last run at t=0, a Tick at t=9 skips this
            // scanner and one at t=10 scans.
            if (_lastRun.TryGetValue(area.Name, out var last) && now - last < area.MinGap)
            {
                continue;
            }

            _lastRun[area.Name] = now;

            try
            {
                foreach (var detection in area.Scan(new ScanContext(game)))
                {
                    // Reasons outside Policy.Layer2 are ignored entirely, neither remembered nor
                    // used for closing.
                    if (!Policy.Layer2.Contains(detection.Reason))
                    {
                        continue;
                    }

                    _lastSeen[detection.Reason] = now;
                    foreach (var pid in detection.Offenders)
                    {
                        // Pids come only from this round's scans, so a finding still held from an
                        // earlier round closes nothing by itself.
                        var into = Policy.Heuristic.Contains(detection.Reason) ? held : kill;
                        into.Add(pid);
                    }
                }

                _failures[area.Name] = 0;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A reading refused by the OS, or made while the game changed, is not
                // counted as a failed check.
                bool excused = e is System.ComponentModel.Win32Exception;
                // A failure counts only if it is not a Win32Exception and a fresh lookup returns
                // the same game pid as at the start of the pass. _onFailure hears every caught
                // exception, and an OperationCanceledException is not caught and leaves Tick.
                if (!excused && _findGame() == game)
                {
                    _failures[area.Name] = _failures.GetValueOrDefault(area.Name) + 1;
                }
                else
                {
                    _failures[area.Name] = 0;
                }
                _onFailure?.Invoke(area.Name, e);
            }
        }

        // Grows while a game runs and any IBlindAware scanner reports Blind; one round without
        // both resets it to zero.
        _blindRounds = game is not null && _scanners.OfType<IBlindAware>().Any(s => s.Blind)
            ? _blindRounds + 1
            : 0;

        var findings = new List<Finding>();
        // The hold is strict: with the 40 s default, a reason seen at t=0 is Present at t=39 and
        // Absent at t=40.
        foreach (var reason in Policy.Layer2)
        {
            findings.Add(new Finding(reason,
                _lastSeen.TryGetValue(reason, out var seen) && now - seen < _hold
                    ? CheckResult.Bad
                    : CheckResult.Ok));
        }

        var correlated = Policy.Correlated(
            findings.Where(f => f.Bad).Select(f => f.Reason));

        if (correlated.Count > 0)
        {
            // Any correlation moves every heuristic offender from this round into the close set.
            kill.UnionWith(held);
        }

        foreach (var pid in kill)
        {
            if (_closer.TryClose(pid))
            {
                // Counts only the closures the closer reports as succeeded.
                Closed++;
            }
        }

        // Runs before check_failed is appended, so Note never logs that finding.
        Note(findings, correlated);

        // A single scanner at 10 consecutive failures, or 5 consecutive blind rounds, is enough,
        // and the finding is added once even when both hold.
        if (_failures.Values.Any(f => f >= FailuresBeforeReport)
            || _blindRounds >= BlindRoundsBeforeReport)
        {
            findings.Add(new Finding("check_failed", CheckResult.Unknown));
        }
        return findings;
    }

    /// <summary>Rules already logged, so each one is logged once while it stays bad.</summary>
    private readonly HashSet<string> _noted = new(StringComparer.Ordinal);

    private int _blindRounds;

    /// <summary>
    /// Returns at once when no note callback is set, so _noted is then never updated. C500 follows
    /// the same once-per-streak rule, keyed on whether any correlation exists.
    /// </summary>
    private void Note(List<Finding> findings, IReadOnlyList<string> correlated)
    {
        if (_onNote is null)
        {
            return;
        }

        foreach (var f in findings)
        {
            var rule = f.Reason;
            if (!f.Bad)
            {
                _noted.Remove(rule);
                continue;
            }

            if (!_noted.Add(rule))
            {
                continue;
            }

            // Any tier other than 1 or 2 gets the default text.
            var outcome = RuleIds.TierOf(rule) switch
            {
                1 => "blocks",
                2 => "seen, advice only unless correlated",
                _ => "check did not finish",
            };
            _onNote($"rule {RuleIds.Label(rule)} tier {RuleIds.TierOf(rule)}: {outcome}");
        }

        if (correlated.Count == 0)
        {
            _noted.Remove(RuleIds.Correlation);
            return;
        }

        if (_noted.Add(RuleIds.Correlation))
        {
            // The correlated rule ids are sorted, so the same combination always logs the same
            // text.
            _onNote($"rule {RuleIds.Correlation} {string.Join("+", correlated.Select(RuleIds.Of).Order())}: two tied findings together, blocks");
        }
    }
}
