/*
 * Reduces a process's memory map to a GameMapReport in one pass. Summarize walks the regions and
 * totals image memory per allocation and executable private memory. It then checks each image
 * allocation against the module ranges to count the ones the module list does not cover. Describe
 * renders the report as one line of text. Changed compares successive reports and fires on any
 * change in hidden images, a shift of at least 32 pages (131,072 bytes) in private executable
 * size, or a region count change of ten or more. A rise from 1,000,000 to 1,100,000 bytes alone is
 * not reported.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// One region of a process's address space, as the memory-information call
/// reports it.
/// </summary>
public readonly record struct MapRegion(
    ulong Base, ulong AllocationBase, long Size,
    uint State, uint Protect, uint Type);

/// <summary>
/// The map against the module list, reduced to what a card can show and a
/// decision rule can reason about: how much of the game is mapping libraries
/// that the OS does not list, and how much is writable-and-executable private
/// memory that no library claims.
/// </summary>
public sealed record GameMapReport(
    int ImageAllocations,
    int HiddenImages,
    long HiddenImageBytes,
    int PrivateExecRegions,
    long PrivateExecBytes,
    long LargestPrivateExec,
    long PrivateRwxBytes)
{
    /// <summary>
    /// The reason card can show as it stands: what is there, and what would
    /// normally not be. No claim is made about who put it there.
    /// </summary>
    public string Describe() =>
        $"game map: {ImageAllocations} libraries mapped, {HiddenImages} not in the module list " +
        $"({HiddenImageBytes / 1024} KB); {PrivateExecRegions} executable private regions, " +
        $"{PrivateExecBytes / 1024} KB, largest {LargestPrivateExec / 1024} KB, " +
        $"{PrivateRwxBytes / 1024} KB writable too";
}

/// <summary>
/// Rules for reading a game's memory map: which pages can run code, and what
/// the map adds up to.
/// </summary>
public static class GameMapRules
{
    /// <summary>A page that can run code.</summary>
    public static bool IsExecutable(uint protect) => (protect & 0xFF) switch
    {
        0x10 or 0x20 or 0x40 or 0x80 => true,
        _ => false,
    };

    /// <summary>Executable and writable together.</summary>
    public static bool IsWritableToo(uint protect) =>
        (protect & 0xFF) is 0x40 or 0x80;

    // The MEM_* bits the OS reports with each region.
    public const uint MemCommit = 0x00001000, MemPrivate = 0x00020000, MemImage = 0x01000000;

    /// <summary>
    /// Compute the report from regions and module ranges — the part that can
    /// be tested without reading another process.
    /// </summary>
    public static GameMapReport Summarize(
        IEnumerable<MapRegion> regions, IReadOnlyList<ModuleRange> modules)
    {
        // Image memory grouped by the address the allocation started at.
        var allocations = new Dictionary<ulong, long>();
        // Counters for committed private regions that can run code; they all stay zero if nothing
        // qualifies, so an empty map yields a report of zeros.
        var privateExec = 0;
        var privateExecBytes = 0L;
        var largest = 0L;
        var rwx = 0L;

        foreach (var r in regions)
        {
            // State and Type are compared whole, so only regions reported exactly as committed
            // count; reserved or free space never adds to any counter.
            if (r.State != MemCommit) continue; // committed memory only
            // Regions of one library share an AllocationBase, so summing under that key counts a
            // library once however many regions it spans, and the hidden check later tests only
            // that base address.
            if (r.Type == MemImage)
                allocations[r.AllocationBase] =
                    allocations.GetValueOrDefault(r.AllocationBase) + r.Size;
            else if (r.Type == MemPrivate && IsExecutable(r.Protect))
            {
                privateExec++;
                privateExecBytes += r.Size;
                largest = Math.Max(largest, r.Size);
                // These bytes are also in privateExecBytes, so PrivateRwxBytes never exceeds
                // PrivateExecBytes.
                if (IsWritableToo(r.Protect)) rwx += r.Size;
            }
        }

        // An image the module list knows about belongs to that module; a hit
        // on it is no news. Everything else is mapped memory the game accounts
        // for no other way.
        var hidden = allocations
            .Where(p => !modules.Any(m => m.Contains(p.Key)))
            .ToList();

        // Example: a module at 0x10000 with size 0x5000 covers an allocation at 0x12000, since
        // 0x2000 is below 0x5000, so that library is not hidden; an allocation at 0x20000 is, and
        // its summed size goes into HiddenImageBytes.
        return new GameMapReport(
            allocations.Count,
            hidden.Count,
            hidden.Sum(p => p.Value),
            privateExec,
            privateExecBytes,
            largest,
            rwx);
    }

    /// <summary>
    /// Whether the map moved enough to be worth reporting. The private sizes
    /// jitter on their own, so plain change detection would show a line every
    /// round.
    /// </summary>
    public static bool Changed(GameMapReport? before, GameMapReport now) =>
        before is null
        || before.HiddenImages != now.HiddenImages
        || Math.Abs(before.PrivateExecBytes - now.PrivateExecBytes) >= 32 * 4096
        || (before.PrivateExecRegions != now.PrivateExecRegions
            && Math.Abs(before.PrivateExecRegions - now.PrivateExecRegions) >= 10);
}
