/*
 * Keeps a streak count per fact and rebuilds it on every Observe, so only facts present in the
 * latest call survive.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// Counts how often a fact has been seen across rounds and says when one has
/// come around often enough to mean something. Observing nothing drops
/// everything - a fact that stops appearing has to start counting from zero
/// again.
/// </summary>
public sealed class Persistence<T>(int rounds)
{
    Dictionary<T, int> _counts = new();

    /// <summary>Facts seen in at least <c>rounds</c> consecutive observations.</summary>
    public IReadOnlyList<T> Observe(IEnumerable<T> now)
    {
        var next = new Dictionary<T, int>();
        // A fact listed twice in one call gets the same count both times, so duplicates do not
        // speed confirmation; with rounds of 2, a fact seen in two calls running is returned.
        foreach (var t in now)
            next[t] = _counts.GetValueOrDefault(t) + 1;
        _counts = next;

        var confirmed = new List<T>();
        confirmed.AddRange(next.Where(p => p.Value >= rounds).Select(p => p.Key));
        return confirmed.AsReadOnly();
    }

    /// <summary>Forget everything observed so far.</summary>
    public void Clear() => _counts = new();
}
