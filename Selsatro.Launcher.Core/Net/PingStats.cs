/*
 * Turns recent ping samples into the figures a ping chip shows. PingBook keeps up to twenty
 * samples per server id, with null marking a lost query. MeasureAsync fills it by calling
 * A2s.QueryAsync, and Of reduces a stored list through PingStats.From into median, range, jitter,
 * loss and a band.
 */
namespace Selsatro.Launcher.Net;

/// <summary>
/// How the ping chip is coloured and toned: under 60 ms is good, under
/// 120 ms is okay, anything slower is bad.
/// </summary>
public enum PingBand { None, Good, Okay, Bad }

/// <summary>
/// Median, Min, Max and Jitter are null when no sample arrived. Samples counts answered queries and
/// Lost counts nulls.
/// </summary>
public sealed record PingStats(
    double? Median, double? Min, double? Max, double? Jitter,
    int Samples, int Lost)
{
    public static readonly PingStats Empty = new(null, null, null, null, 0, 0);

    public PingBand Band => Median switch
    {
        null => PingBand.None,
        < 60 => PingBand.Good,
        < 120 => PingBand.Okay,
        _ => PingBand.Bad,
    };

    /// <summary>
    /// Loss is measured over all queries, answered or not. With nothing recorded it reports 0
    /// instead of dividing by zero.
    /// </summary>
    public double LossPercent => Samples + Lost == 0 ? 0
        : Lost * 100.0 / (Samples + Lost);

    public static PingStats From(IReadOnlyList<double?> samples)
    {
        // Example: samples [40, null, 50, 30] give ok [40, 50, 30] and lost 1. Sorting gives [30,
        // 40, 50], so median is 40, min 30 and max 50. Jitter uses arrival order: (10 + 20) / 2 =
        // 15. Loss is 25 % and the band is Good.
        var ok = samples.Where(s => s.HasValue).Select(s => s!.Value).ToList();
        int lost = samples.Count - ok.Count;
        // When every query was lost the figures stay null and Band is None, but Lost still feeds
        // LossPercent.
        if (ok.Count == 0) return Empty with { Lost = lost };

        var sorted = ok.Order().ToList();
        double median = sorted.Count % 2 == 1
            ? sorted[sorted.Count / 2]
            : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;

        // Mean absolute difference between consecutive samples.
        double? jitter = ok.Count < 2 ? null
            : ok.Zip(ok.Skip(1), (a, b) => Math.Abs(b - a)).Average();

        return new PingStats(median, sorted[0], sorted[^1], jitter,
            ok.Count, lost);
    }
}

/// <summary>
/// A ring of recent A2S round-trips per server, so the chip can show a
/// median and jitter rather than whatever one datagram happened to be.
/// </summary>
public sealed class PingBook
{
    const int Keep = 20;
    /// <summary>
    /// Each list is kept in arrival order, oldest first, which the jitter in PingStats.From relies
    /// on.
    /// </summary>
    readonly Dictionary<Guid, List<double?>> _samples = new();
    readonly Lock _gate = new();

    public PingStats Of(Guid server)
    {
        // Stats are computed inside the lock because From reads the same list that Add changes.
        lock (_gate)
            return _samples.TryGetValue(server, out var s) ? PingStats.From(s)
                                                           : PingStats.Empty;
    }

    /// <summary>
    /// One datagram is a gamble — UDP, and A2S is rate-limited — so
    /// <paramref name="ms"/> may be <c>null</c> for a loss.
    /// </summary>
    public void Add(Guid server, double? ms)
    {
        lock (_gate)
        {
            if (!_samples.TryGetValue(server, out var s))
                _samples[server] = s = new();
            s.Add(ms);
            // Dropping the oldest entry after adding keeps at most Keep entries, which is 20.
            if (s.Count > Keep) s.RemoveAt(0);
        }
    }

    /// <summary>
    /// Three queries per server, 120 ms apart, with at most 8 servers being
    /// measured at a time.
    /// </summary>
    public async Task MeasureAsync(
        IEnumerable<(Guid id, string host, int port)> servers, CancellationToken ct = default)
    {
        // Every server's task starts at once; the semaphore lets eight run their queries while the
        // rest wait.
        using var slots = new SemaphoreSlim(8);
        await Task.WhenAll(servers.Select(async s =>
        {
            await slots.WaitAsync(ct);
            try
            {
                // Up to three queries run per server, with a 120 ms pause between them and none
                // after the last. A failed query is still recorded, as a null loss.
                for (int i = 0; i < 3 && !ct.IsCancellationRequested; i++)
                {
                    var info = await A2s.QueryAsync(s.host, s.port, ct);
                    Add(s.id, info?.RoundTripMs);
                    if (i < 2) await Task.Delay(120, ct);
                }
            }
            catch (OperationCanceledException) { }
            finally { slots.Release(); }
        }));
    }
}
