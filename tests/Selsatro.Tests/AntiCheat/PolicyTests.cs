/*
 * Pins down how Policy.Decide turns findings and a server kind into a Verdict, deciding which
 * reasons block and which become advice. It also checks the helpers behind that choice: Correlated
 * for tied reasons, RuleIds and Reasons for rule ids and tiers, and SystemLock for turning
 * WindowsFacts into findings and judging Windows age. Every Decide call gets the fixed instant At,
 * and the verdict must carry it back unchanged.
 */
using Selsatro.AntiCheat;

namespace Selsatro.Tests.AntiCheat;

public class PolicyTests
{
    /// <summary>
    /// A fixed instant, so verdict timestamps compare exactly; any value works as long as the same
    /// one is passed in and checked.
    /// </summary>
    static readonly DateTimeOffset At = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds one Bad finding per reason in the given order and keeps duplicates, which the
    /// correlated test needs.
    /// </summary>
    static Finding[] Bad(params string[] reasons) =>
        reasons.Select(r => new Finding(r, CheckResult.Bad)).ToArray();

    [Theory]
    // A system setting blocks only on Mix; on Public it is advice.
    [InlineData("hvci_off", ServerKind.Public, false)]
    [InlineData("hvci_off", ServerKind.Mix, true)]
    // An Always reason blocks everywhere.
    [InlineData("cheat_tool_open", ServerKind.Public, true)]
    [InlineData("outdated", ServerKind.Fun, true)]
    // A check failure is a hint: it blocks on Mix only.
    [InlineData("check_failed", ServerKind.Awp, false)]
    [InlineData("check_failed", ServerKind.Mix, true)]
    // A heuristic alone never blocks, not even on Mix.
    [InlineData("suspicious_overlay", ServerKind.Mix, false)]
    [InlineData("vulnerable_driver_loaded", ServerKind.Mix, false)]
    public void Decide_blocks_per_server_kind_and_passes_the_rest_as_advice(string reason, ServerKind kind, bool blocks)
    {
        // A passing finding is added, so each case also proves that an Ok result appears in
        // neither Reasons nor Advice.
        var v = Policy.Decide([.. Bad(reason), new Finding("kernel_debugger", CheckResult.Ok)], kind, At);

        Assert.Equal(blocks ? VerdictState.Blocked : VerdictState.Clean, v.State);
        // A reason lands in exactly one of Reasons and Advice, depending on whether it blocks on
        // this server kind.
        Assert.Equal(blocks ? new[] { reason } : [], v.Reasons);
        Assert.Equal(blocks ? [] : new[] { reason }, v.Advice);
        Assert.Equal(At, v.At);
    }

    [Fact]
    public void Decide_blocks_correlated_heuristics_everywhere_and_counts_unknown_as_bad()
    {
        // The two tied reasons block even on Public, and the repeated synthetic_input is expected
        // only once in Reasons. hvci_off stays advice on Public, and the Unknown secure boot
        // result is reported as advice just as a Bad one would be.
        var v = Policy.Decide(
            [.. Bad("synthetic_input", "suspicious_overlay", "synthetic_input", "hvci_off"),
             new Finding("secure_boot_off", CheckResult.Unknown)],
            ServerKind.Public, At);

        Assert.Equal(VerdictState.Blocked, v.State);
        Assert.Equal(new[] { "synthetic_input", "suspicious_overlay" }, v.Reasons);
        Assert.Equal(new[] { "hvci_off", "secure_boot_off" }, v.Advice);
        // Wire is the lowercase state name carried outward, "blocked" for a blocking verdict.
        Assert.Equal("blocked", v.Wire);
    }

    /// <summary>
    /// Worked cases: a pair without a direct reason yields nothing, and one reason repeated counts
    /// as one distinct reason. A list where only one reason is tied yields nothing. In the last
    /// list hvci_off is not tied and the repeated unbacked_loader_memory collapses, leaving two
    /// reasons in first-seen order.
    /// </summary>
    [Theory]
    [InlineData("synthetic_input,unbacked_loader_memory", "")]                       // no direct one
    [InlineData("suspicious_overlay,suspicious_overlay", "")]                           // one distinct
    [InlineData("hvci_off,suspicious_overlay,cheat_tool_open", "")]                     // one tied
    [InlineData("unbacked_loader_memory,hvci_off,unbacked_thread_start,unbacked_loader_memory",
        "unbacked_loader_memory,unbacked_thread_start")]                                // input order
    public void Correlated_needs_two_tied_reasons_one_of_them_direct(string reasons, string expected) =>
        Assert.Equal(expected.Split(',', StringSplitOptions.RemoveEmptyEntries),
            Policy.Correlated(reasons.Split(',')));

    /// <summary>
    /// Each reason maps to a fixed id and tier. A known reason such as iommu_off can still have
    /// tier 0, while Hvci_Off gets X000, so the lookup is case-sensitive.
    /// </summary>
    [Theory]
    [InlineData("unsigned_game_module", "T103", 1)]
    [InlineData("vulnerable_driver_loaded", "H205", 2)]
    [InlineData("hwid_banned", "T107", 1)]
    [InlineData("iommu_off", "S303", 0)]
    [InlineData("Hvci_Off", "X000", 0)]
    public void RuleIds_give_stable_ids_and_tiers(string reason, string id, int tier)
    {
        Assert.Equal(id, RuleIds.Of(reason));
        Assert.Equal(tier, RuleIds.TierOf(reason));
        // Reasons.Known must agree with whether RuleIds found an id, so the two tables have to
        // stay in step.
        Assert.Equal(id != "X000", Reasons.Known(reason));
    }

    /// <summary>
    /// The seven findings come out in a fixed order, and each fact maps true, false or null to Ok,
    /// Bad or Unknown by which value passes: SecureBoot true is Ok, while Hvci false and
    /// TestSigning true are Bad.
    /// </summary>
    [Fact]
    public void SystemLock_turns_windows_facts_into_seven_findings()
    {
        var facts = new WindowsFacts
        {
            SecureBoot = true, Hvci = false, Iommu = null, TestSigning = true,
            KernelDebugger = false, VirtualMachine = null, GameFilesTampered = true,
        };

        Assert.Equal(
            new[] { ("secure_boot_off", CheckResult.Ok), ("hvci_off", CheckResult.Bad), ("iommu_off", CheckResult.Unknown),
             ("test_signing_on", CheckResult.Bad), ("kernel_debugger", CheckResult.Ok),
             ("virtual_machine", CheckResult.Unknown), ("game_files_modified", CheckResult.Bad) },
            SystemLock.Check(facts).Select(f => (f.Reason, f.Result)));
    }

    /// <summary>
    /// The cut-off 10.0.19041 itself is not too old, while 10.0.18363 and 6.3.9600 are; a missing
    /// version is not counted as too old.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("10.0.18363", true)]
    [InlineData("10.0.19041", false)]
    [InlineData("6.3.9600", true)]
    [InlineData("10.0.22000", false)]
    public void SystemLock_TooOld_below_10_0_19041(string? version, bool tooOld) =>
        Assert.Equal(tooOld, SystemLock.TooOld(new WindowsFacts { WindowsVersion = version is null ? null : Version.Parse(version) }));
}
