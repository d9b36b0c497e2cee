/*
 * Reads kernel state through NtQuerySystemInformation: test signing and Code Integrity from one
 * information class, and kernel debugger status from another. Each public method fills a small
 * struct through the generic Query helper and returns null when the call fails, so a caller can
 * tell "off" apart from "unknown".
 */
using System.Runtime.InteropServices;

namespace Selsatro.AntiCheat.Service.Windows;

/// <summary>
/// Native queries (ntdll): the kernel's own report of test signing, an attached kernel debugger and Code Integrity,
/// each read through one plain NtQuerySystemInformation call.
/// </summary>
internal static class Native
{
    private const int SystemKernelDebuggerInformation = 35;   // SYSTEM_KERNEL_DEBUGGER_INFORMATION
    private const int SystemCodeIntegrityInformation = 103;   // SYSTEM_CODEINTEGRITY_INFORMATION

    private const uint CodeIntegrityEnabled = 0x01;   // CODEINTEGRITY_OPTION_ENABLED
    private const uint CodeIntegrityTestSign = 0x02;  // CODEINTEGRITY_OPTION_TESTSIGN

    // LONG NtQuerySystemInformation(SYSTEM_INFORMATION_CLASS, PVOID buffer, ULONG size, PULONG written)
    [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation")]
    private static extern int NtQuerySystemInformation(int infoClass, nint info, int length, out int written);

    /// <summary>SYSTEM_CODEINTEGRITY_INFORMATION. CODEINTEGRITY_OPTION_TESTSIGN; <c>null</c> when the query fails.</summary>
    public static bool? TestSigningOn()
    {
        // The Length field is filled with the struct size (8 bytes) before the call, because this
        // information class takes the caller's buffer size in that field.
        var buffer = new CodeIntegrity { Length = (uint)Marshal.SizeOf<CodeIntegrity>() };
        // Only the test-sign bit is read; the enabled bit is read separately by CodeIntegrityOn.
        return Query(SystemCodeIntegrityInformation, ref buffer) ? (buffer.Options & CodeIntegrityTestSign) != 0 : null;
    }

    /// <summary>SYSTEM_KERNEL_DEBUGGER_INFORMATION. <c>KernelDebuggerEnabled</c> and
    /// <c>KernelDebuggerNotPresent</c>, both bytes.</summary>
    public static bool? KernelDebuggerAttached()
    {
        var buffer = new KernelDebugger();
        // The result is true only when the debugger is enabled and not marked absent; for example,
        // Enabled true with NotPresent false gives true.
        return Query(SystemKernelDebuggerInformation, ref buffer) ? buffer.Enabled && !buffer.NotPresent : null;
    }

    /// <summary>SYSTEM_CODEINTEGRITY_INFORMATION. CODEINTEGRITY_OPTION_ENABLED.</summary>
    public static bool? CodeIntegrityOn()
    {
        var buffer = new CodeIntegrity { Length = (uint)Marshal.SizeOf<CodeIntegrity>() };
        return Query(SystemCodeIntegrityInformation, ref buffer) ? (buffer.Options & CodeIntegrityEnabled) != 0 : null;
    }

    /// <summary>
    /// The struct is copied into an unmanaged block of exactly its size. After the call, the block
    /// is copied back only when the returned status is 0. The block is freed on every path.
    /// </summary>
    private static bool Query<T>(int infoClass, ref T value) where T : struct
    {
        int length = Marshal.SizeOf<T>();
        nint block = Marshal.AllocHGlobal(length);
        try
        {
            Marshal.StructureToPtr(value, block, false);
            if (NtQuerySystemInformation(infoClass, block, length, out _) != 0) return false;
            value = Marshal.PtrToStructure<T>(block);
            return true;
        }
        finally { Marshal.FreeHGlobal(block); }
    }

    /// <summary>
    /// Two uints laid out in order give the 8-byte block that the code integrity query fills.
    /// </summary>
    private struct CodeIntegrity
    {
        public uint Length;
        public uint Options;
    }

    private struct KernelDebugger
    {
        /// <summary>
        /// Each bool is marshalled as a single byte, so the struct is two bytes, matching the two
        /// byte-sized fields the kernel writes.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool Enabled;
        [MarshalAs(UnmanagedType.U1)]
        public bool NotPresent;
    }
}
