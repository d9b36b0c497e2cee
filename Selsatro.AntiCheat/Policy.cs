/*
 * Turns a list of findings into a Verdict for one kind of server. A bad reason blocks if it is in
 * Always, if it is in MixOnly or HintsOnly on a Mix server, or if Correlated returns it. Every
 * other bad reason goes out as advice. Heuristics are in none of the blocking lists, so they block
 * only through Correlated, and the overload without a kind applies the Public rules.
 */
namespace Selsatro.AntiCheat;

/// <summary>
/// Which findings stop a player from playing, depending on the kind of server.
/// </summary>
public static partial class Policy
{
    /// <summary>
    /// System security settings that block on a Mix server only.
    /// </summary>
    public static readonly IReadOnlyList<string> MixOnly =
        ["secure_boot_off", "hvci_off", "iommu_off"];

    /// <summary>Blocks in every mode.</summary>
    public static readonly IReadOnlyList<string> Always =
    [
        "test_signing_on", "kernel_debugger", "virtual_machine",
        "cheat_tool_open", "game_handle_open", "unsigned_game_module", "game_files_modified",
        "hwid_banned", "cs2_thread_manipulation", "macro_mouse_driver",
        "masquerading_process", "checker_debugged", "cheat_tool_recent",
        "service_down", "outdated",
    ];

    /// <summary>
    /// Heuristic findings; they do not block on their own.
    /// </summary>
    public static readonly IReadOnlyList<string> Heuristic =
        ["suspicious_overlay", "synthetic_input", "unbacked_thread_start",
         "unbacked_loader_memory", "vulnerable_driver_loaded"];

    /// <summary>The reasons produced by layer 2.</summary>
    public static readonly IReadOnlyList<string> Layer2 =
    [
        "cheat_tool_open", "game_handle_open", "suspicious_overlay", "unsigned_game_module",
        "synthetic_input", "vulnerable_driver_loaded", "unbacked_thread_start",
        "cs2_thread_manipulation", "macro_mouse_driver", "unbacked_loader_memory",
        "masquerading_process", "checker_debugged", "cheat_tool_recent",
    ];

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so Always blocks on any server and the other two lists
    /// block only on Mix. For example, "hvci_off" blocks on Mix but is only advice on Public.
    /// Heuristics and unlisted strings return false.
    /// </summary>
    public static bool Blocks(string reason, ServerKind kind) =>
        Always.Contains(reason) ||
        kind == ServerKind.Mix && (MixOnly.Contains(reason) || HintsOnly.Contains(reason));

    /// <summary>
    /// Check failures: they block on a Mix server only.
    /// </summary>
    public static readonly IReadOnlyList<string> HintsOnly = ["check_failed"];

    public static readonly IReadOnlyList<string> TiedToGame =
        ["suspicious_overlay", "synthetic_input", "unbacked_thread_start", "unbacked_loader_memory"];

    public static readonly IReadOnlyList<string> DirectOnGame =
        ["suspicious_overlay", "unbacked_thread_start"];

    public static Verdict Decide(IEnumerable<Finding> findings, ServerKind kind, DateTimeOffset at)
    {
        // Unknown results stay in this list because Finding.Bad counts them as bad.
        var bad = findings.Where(f => f.Bad).ToList();
        // Any reason that Correlated returns blocks on both kinds of server, whatever Blocks says
        // about it.
        var correlated = Correlated(bad.Select(f => f.Reason));

        // Distinct keeps a reason reported by several findings from repeating; reasons keep the
        // order of their first occurrence.
        var blocking = bad.Where(f => Blocks(f.Reason, kind) || correlated.Contains(f.Reason))
            .Select(f => f.Reason).Distinct().ToList();

        // Bad findings that did not block are passed on as advice.
        var advice = bad.Where(f => !blocking.Contains(f.Reason)).Select(f => f.Reason).Distinct().ToList();

        // A Clean verdict carries no reasons, only advice. On Public, hvci_off Bad with
        // cheat_tool_open Ok gives Clean with advice ["hvci_off"]; on Mix the same findings give
        // Blocked with ["hvci_off"] and no advice.
        return blocking.Count > 0
            ? new Verdict(VerdictState.Blocked, blocking, at) { Advice = advice }
            : new Verdict(VerdictState.Clean, Array.Empty<string>(), at) { Advice = advice };
    }

    /// <summary>Decides for a public server.</summary>
    public static Verdict Decide(IEnumerable<Finding> findings, DateTimeOffset at) =>
        Decide(findings, ServerKind.Public, at);
}
