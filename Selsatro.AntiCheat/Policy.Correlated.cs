/*
 * Rule C500: two heuristics tied to the game, one of them direct, together block.
 */
namespace Selsatro.AntiCheat;

public static partial class Policy
{
    /// <summary>
    /// The distinct bad reasons that are tied to the game, in input order, when there are at
    /// least two of them and one is direct; otherwise none.
    /// </summary>
    public static IReadOnlyList<string> Correlated(IEnumerable<string> badReasons)
    {
        var tied = badReasons.Where(TiedToGame.Contains).Distinct().ToList();
        return tied.Count >= 2 && tied.Any(DirectOnGame.Contains) ? tied : [];
    }
}
