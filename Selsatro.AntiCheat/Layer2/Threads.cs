/*
 * Decides whether a thread's start address lies outside every module range and whether a thread
 * handle carries rights that can alter the thread. ModuleRange.Contains first checks that the
 * address is at least Base and then compares the address minus Base with Size. It never computes
 * Base plus Size, so the test cannot wrap at the top of the address space. SuspiciousHolder tests
 * manipulation rights first and leaves the holder decision to HandleRules.IsTrusted.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// An address range taken from the module list.
/// </summary>
public readonly record struct ModuleRange(ulong Base, ulong Size)
{
    /// <summary>Whether an address falls inside the range.</summary>
    public bool Contains(ulong address) => address >= Base && address - Base < Size;
}

/// <summary>
/// Thread handling rules: threads whose entry point does not fall inside a
/// loaded module, and handles that can change what a thread does.
/// </summary>
public static class ThreadRules
{
    /// <summary>
    /// Times a condition has to be seen in a row before it is reported.
    /// </summary>
    public const int ConfirmRounds = 2;

    /// <summary>
    /// ManipulationMask combines these three into 0x32, and any one of them in a granted mask is
    /// enough: 0x0002 alone counts, 0x0001 does not.
    /// </summary>
    public const uint SuspendResume = 0x0002;
    public const uint SetContext = 0x0010;
    public const uint SetInformation = 0x0020;
    public const uint AllAccess = 0x1FFFFF;

    /// <summary>The rights that change what a thread does.</summary>
    public const uint ManipulationMask = SuspendResume | SetContext | SetInformation;

    /// <summary>
    /// Whether a thread is running code the OS has not mapped as a module.
    /// Address zero is reported by threads that are winding down, and is not
    /// in any module either - counting it would fill the list with noise.
    /// </summary>
    public static bool Unbacked(ulong startAddress, IReadOnlyList<ModuleRange> modules) =>
        startAddress != 0 && !modules.Any(m => m.Contains(startAddress));

    /// <summary>Whether an access right can do anything to a thread.</summary>
    public static bool GrantsManipulation(uint grantedAccess) => (grantedAccess & ManipulationMask) != 0;

    /// <summary>
    /// Whether an opening is worth reporting: it can do something to a thread
    /// and is not held by a trusted holder.
    /// </summary>
    public static bool SuspiciousHolder(uint grantedAccess, Holder holder,
        IReadOnlySet<int> ownPids, string? windowsDir, IReadOnlyList<string> steamDirs) =>
        GrantsManipulation(grantedAccess) && !HandleRules.IsTrusted(holder, ownPids, windowsDir, steamDirs);
}
