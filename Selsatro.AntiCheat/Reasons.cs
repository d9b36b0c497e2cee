/*
 * Which reasons the rules know, and which ones only the server may give.
 */
namespace Selsatro.AntiCheat;

public static class Reasons
{
    /// <summary>Reasons that only the server decides; a client never reports them.</summary>
    public static readonly IReadOnlyList<string> ServerOnly = ["hwid_banned"];

    /// <summary>True when RuleIds lists the reason.</summary>
    public static bool Known(string reason) => RuleIds.Of(reason) != "X000";
}
