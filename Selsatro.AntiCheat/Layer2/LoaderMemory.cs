/*
 * Judges whether a running process looks like a standalone loader from facts gathered outside its
 * memory: signer, path, window, JIT modules and executable-writable private memory.
 * IsExecWritablePrivate classifies each region and RunsJitCode inspects module paths. Suspicious
 * combines these with the signer check from Signatures and the location check from ModuleRules.
 * MinBytes is 262,144 bytes, so a process holding 200 KB of such memory is never flagged. A
 * process without a window is never flagged whatever its size.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// One running process, with what is known about it without reading its
/// memory: path, signer, whether it owns a window, and how much of its
/// private memory is at once executable and writable.
/// </summary>
public readonly record struct LoaderCandidate(
    string Path, SignatureState Signer, bool HasWindow,
    long ExecWritableBytes, bool RunsJitCode);

/// <summary>
/// Rules for spotting a standalone loader: a process that holds a large amount
/// of private memory that is writable and executable at once.
/// </summary>
public static class LoaderMemoryRules
{
    /// <summary>
    /// Only the low byte of the protection is compared, so higher bits set alongside do not stop a
    /// match, while state and type must equal these constants exactly.
    /// </summary>
    public const uint MemCommit = 0x00001000, MemPrivate = 0x00020000;
    public const uint PageExecuteReadWrite = 0x40;
    public const uint ProtectionKind = 0xFF;

    /// <summary>
    /// Size below which executable-writable memory is not worth reporting.
    /// </summary>
    public const long MinBytes = 256L * 1024;

    /// <summary>
    /// Whether a region, as the memory-information call reports it, is ready
    /// to run code: committed, private, writable and executable together.
    /// Mapped files do not set MEM_PRIVATE.
    /// </summary>
    public static bool IsExecWritablePrivate(uint state, uint type, uint protect) =>
        state == MemCommit && type == MemPrivate && (protect & ProtectionKind) == PageExecuteReadWrite;

    /// <summary>
    /// Modules a process links when it runs code it made itself - a scripting
    /// engine, a browser, a JIT. One of them in the list means an
    /// executable-writable region is theirs and nobody else's business.
    /// </summary>
    public static readonly IReadOnlyList<string> JitModules =
    [
        "clr.dll", "coreclr.dll", "clrjit.dll", "mscorwks.dll", "mscorjit.dll",
        "jvm.dll", "libnode.dll", "node.dll", "v8.dll", "libcef.dll",
        "chrome_elf.dll", "ffmpeg.dll", "libegl.dll", "luajit.dll", "lua51.dll",
    ];

    /// <summary>
    /// Matched against the start of the file name, ignoring case, so python311.dll or
    /// mono-2.0-bdwgc.dll count without listing every version.
    /// </summary>
    public static readonly IReadOnlyList<string> JitModulePrefixes =
        ["mono", "python", "qt5qml", "qt6qml", "pypy", "jvm"];

    /// <summary>Whether a module list contains one that is loaded to run generated code.</summary>
    public static bool RunsJitCode(IEnumerable<string> modulePaths) => modulePaths
        .Select(p => Path.GetFileName(p))
        .Any(n => JitModules.Contains(n, StringComparer.OrdinalIgnoreCase)
                  || JitModulePrefixes.Any(p => n!.StartsWith(p, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// What to ask here: not signed by anyone we trust, not in a trusted
    /// location, has a window, does not run generated code, and holds real
    /// executable-writable memory.
    /// </summary>
    public static bool Suspicious(LoaderCandidate c, IReadOnlyList<string> trustedDirs) =>
        Signatures.NotTrusted(c.Signer)
        && !ModuleRules.InTrustedLocation(c.Path, trustedDirs)
        && c.HasWindow
        && !c.RunsJitCode
        && c.ExecWritableBytes >= MinBytes;
}
