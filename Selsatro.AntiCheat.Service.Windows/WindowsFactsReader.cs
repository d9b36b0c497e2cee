/*
 * Reads the Windows facts SystemLock judges: secure boot from the registry, HVCI and DMA
 * protection (the IOMMU) from WMI's Device Guard class, test signing and a kernel debugger from
 * the kernel (Native), a virtual machine from the computer's maker and model, the game files from
 * their signatures, and the Windows version. A fact that cannot be read stays null.
 */
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Selsatro.AntiCheat.Service.Windows;

public static class WindowsFactsReader
{
    // Win32_DeviceGuard: SecurityServicesRunning 2 is HVCI; AvailableSecurityProperties 3 is DMA protection.
    private const uint HvciService = 2, DmaProtection = 3;

    /// <summary>Words the common hypervisors put in the computer's maker or model.</summary>
    private static readonly string[] VirtualMakers =
        ["VMware", "VirtualBox", "innotek", "QEMU", "KVM", "Xen", "Parallels", "Bochs", "Virtual Machine"];

    public static WindowsFacts Read()
    {
        var guard = Safe(() => Wmi(@"root\Microsoft\Windows\DeviceGuard",
            "SELECT AvailableSecurityProperties, SecurityServicesRunning FROM Win32_DeviceGuard"));
        var computer = Safe(() => Wmi(@"root\cimv2", "SELECT Manufacturer, Model FROM Win32_ComputerSystem"));
        var version = Environment.OSVersion.Version;
        return new WindowsFacts
        {
            SecureBoot = Safe(() => Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State",
                "UEFISecureBootEnabled", null) is int on ? on == 1 : (bool?)null),
            Hvci = guard is null ? null : (guard["SecurityServicesRunning"] as uint[] ?? []).Contains(HvciService),
            Iommu = guard is null ? null : (guard["AvailableSecurityProperties"] as uint[] ?? []).Contains(DmaProtection),
            TestSigning = Native.TestSigningOn(),
            KernelDebugger = Native.KernelDebuggerAttached(),
            VirtualMachine = computer is null ? null
                : VirtualMakers.Any(m => $"{computer["Manufacturer"]} {computer["Model"]}".Contains(m, StringComparison.OrdinalIgnoreCase)),
            GameFilesTampered = Safe(() => (bool?)GameFiles.Tampered(SteamFolders.Roots())),
            WindowsVersion = new Version(version.Major, version.Minor, Math.Max(0, version.Build)),
        };
    }

    /// <summary>The first row of a WMI query, property by property; null when there is none.</summary>
    private static Dictionary<string, object?>? Wmi(string scope, string query)
    {
        using var search = new ManagementObjectSearcher(scope, query);
        using var rows = search.Get();
        foreach (var row in rows)
        {
            using (row) return row.Properties.Cast<PropertyData>().ToDictionary(p => p.Name, p => (object?)p.Value);
        }
        return null;
    }

    private static T? Safe<T>(Func<T?> read)
    {
        try { return read(); }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException
                                   or System.Security.SecurityException or IOException)
        {
            return default;
        }
    }
}
