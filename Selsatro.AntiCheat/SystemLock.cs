/*
 * Converts nullable facts about Windows into Finding records for Policy to judge; Verdict holds
 * the decision that results. Check makes one finding per fact, marking it Ok, Bad or Unknown by
 * comparing the fact with the value a secure machine should show. Finding.Bad then treats Unknown
 * like Bad. The Windows version is judged separately by TooOld, and Verdict.Wire turns a state
 * into the string a report carries.
 */
using System.Diagnostics.CodeAnalysis;

namespace Selsatro.AntiCheat;

/// <summary>
/// Turns Windows's own security state into findings.
/// </summary>
public static class SystemLock
{
    /// <summary>Windows builds older than this count as too old.</summary>
    public static readonly Version MinWindows = new(10, 0, 19041);

    /// <summary>
    /// Always returns seven findings, even when every one is Ok. Each is named after the bad
    /// condition, so secure_boot_off is Bad when SecureBoot is false.
    /// </summary>
    public static IReadOnlyList<Finding> Check(WindowsFacts facts) =>
        [
            Expect("secure_boot_off", facts.SecureBoot, true),
            Expect("hvci_off", facts.Hvci, true),
            Expect("iommu_off", facts.Iommu, true),
            Expect("test_signing_on", facts.TestSigning, false),
            Expect("kernel_debugger", facts.KernelDebugger, false),
            Expect("virtual_machine", facts.VirtualMachine, false),
            Expect("game_files_modified", facts.GameFilesTampered, false),
        ];

    /// <summary>
    /// A null WindowsVersion never counts as too old. Versions compare part by part, so 10.0.18363
    /// is too old and 10.0.22000 is not.
    /// </summary>
    public static bool TooOld(WindowsFacts facts) => facts.WindowsVersion is { } v && v < MinWindows;

    /// <summary>
    /// With wanted true, SecureBoot true is Ok, false is Bad and null is Unknown. For TestSigning
    /// wanted is false, so true is Bad.
    /// </summary>
    static Finding Expect(string reason, bool? value, bool wanted) => new(reason,
        value is null ? CheckResult.Unknown : value == wanted ? CheckResult.Ok : CheckResult.Bad);
}

/// <summary>
/// What Windows said about the machine. Every one is nullable: null means the fact
/// could not be determined.
/// </summary>
public sealed record WindowsFacts
{
    public bool? SecureBoot { get; init; }
    public bool? Hvci { get; init; }
    public bool? Iommu { get; init; }
    public bool? TestSigning { get; init; }
    public bool? KernelDebugger { get; init; }
    public bool? VirtualMachine { get; init; }

    /// <summary>Missing or modified game files.</summary>
    public bool? GameFilesTampered { get; init; }

    public Version? WindowsVersion { get; init; }
}

public enum CheckResult { Ok, Bad, Unknown }

/// <param name="Reason">Stable reason identifier.</param>
public sealed record Finding(string Reason, CheckResult Result)
{
    /// <summary>
    /// Unknown counts as bad, so a fact that could not be determined is reported under its reason
    /// just like a failing one.
    /// </summary>
    public bool Bad => Result is CheckResult.Bad or CheckResult.Unknown;
}

/// <summary>
/// The outcome of a check: its state, the reasons behind it and when it was made.
/// </summary>
public sealed record Verdict(
    VerdictState State,
    IReadOnlyList<string> Reasons,
    DateTimeOffset At)
{
    /// <summary>For when nothing has been decided yet.</summary>
    public static Verdict Checking(DateTimeOffset at) => new(VerdictState.Checking, [], at);

    /// <summary>
    /// Bad findings that did not block.
    /// </summary>
    public IReadOnlyList<string> Advice { get; init; } = [];

    /// <summary>
    /// The state as written into a report.
    /// </summary>
    public string Wire => State switch
    {
        VerdictState.Checking => "starting",
        VerdictState.Clean => "ready",
        VerdictState.Blocked => "blocked",
        _ => "error",
    };
}
