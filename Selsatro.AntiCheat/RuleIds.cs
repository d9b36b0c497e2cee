/*
 * Maps each reason string to a stable rule number whose first letter gives its class, and derives
 * a label and a tier from it. A reason that is not listed gets "X000", so Of, Label and TierOf
 * accept any string without throwing.
 */
namespace Selsatro.AntiCheat;

/// <summary>Stable rule numbers. T = hard block, H = heuristic, S = system, E = error.</summary>
public static class RuleIds
{
    public const string Correlation = "C500";

    /// <summary>
    /// The comparison is ordinal, so a reason must match a key exactly, including case.
    /// </summary>
    static readonly Dictionary<string, string> Ids = new(StringComparer.Ordinal)
    {
        ["cheat_tool_open"] = "T101",
        ["game_handle_open"] = "T102",
        ["unsigned_game_module"] = "T103",
        ["cs2_thread_manipulation"] = "T104",
        ["macro_mouse_driver"] = "T105",
        ["game_files_modified"] = "T106",
        ["hwid_banned"] = "T107",
        ["masquerading_process"] = "T108",
        ["checker_debugged"] = "T109",
        ["cheat_tool_recent"] = "T110",
        ["suspicious_overlay"] = "H201",
        ["synthetic_input"] = "H202",
        ["unbacked_thread_start"] = "H203",
        ["unbacked_loader_memory"] = "H204",
        ["vulnerable_driver_loaded"] = "H205",
        ["secure_boot_off"] = "S301",
        ["hvci_off"] = "S302",
        ["iommu_off"] = "S303",
        ["test_signing_on"] = "S304",
        ["kernel_debugger"] = "S305",
        ["virtual_machine"] = "S306",
        ["check_failed"] = "E401",
        ["service_down"] = "E402",
        ["outdated"] = "E403",
    };

    /// <summary>
    /// For example, Of("hvci_off") is "S302", and a string that is not listed, such as "foo", gives
    /// "X000".
    /// </summary>
    public static string Of(string reason) => Ids.GetValueOrDefault(reason, "X000");

    /// <summary>The rule number followed by the reason, e.g. "T103 unsigned_game_module".</summary>
    public static string Label(string reason) => Of(reason) + " " + reason;

    /// <summary>2 for a heuristic, 1 for a hard-block rule, 0 otherwise.</summary>
    public static int TierOf(string reason)
    {
        // Heuristic membership comes from Policy and is checked before the letter. All five H2xx
        // reasons are in Policy.Heuristic and get 2 here, although the letter test below would
        // give them 0.
        if (Policy.Heuristic.Contains(reason)) return 2;
        // "hwid_banned" maps to "T107" and gives 1. "secure_boot_off" maps to "S301" and gives 0,
        // and an unknown reason maps to "X000" and gives 0.
        return Ids.GetValueOrDefault(reason, "X000")[0] == 'T' ? 1 : 0;
    }
}
