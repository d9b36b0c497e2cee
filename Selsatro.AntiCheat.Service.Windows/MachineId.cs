/*
 * Collects up to four identifiers and hands them to Hwid.Digest: the base board serial, the BIOS
 * serial, the serial of the physical disk holding the Windows folder, and the registry
 * MachineGuid. Each read runs through Add, so a WMI or registry failure drops only that one value.
 */
using System.Management;
using Microsoft.Win32;

namespace Selsatro.AntiCheat.Service.Windows;

/// <summary>
/// Stable machine fingerprint for admin bans: three hardware serials (base board, BIOS, system disk)
/// plus the OS MachineGuid.
/// A source that cannot be read is skipped rather than failing the whole ID.
/// </summary>
public static class MachineId
{
    public static string? Digest()
    {
        var parts = new List<string?>();

        // The reads run in a fixed order, and the list keeps that order when it is passed to the
        // digest.
        Add(parts, () => Wmi("Win32_BaseBoard", "SerialNumber"));
        Add(parts, () => Wmi("Win32_BIOS", "SerialNumber"));
        Add(parts, SystemDiskSerial);
        Add(parts, MachineGuid);

        return Hwid.Digest(parts);
    }

    private static void Add(List<string?> parts, Func<string?> read)
    {
        // Only the four listed exception types are caught; any other exception from a read
        // propagates out of Digest.
        try { parts.Add(read()); }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException
                                   or System.Security.SecurityException or System.IO.IOException)
        {
            // WMI or the registry refusing skips this part; the digest is built from what is left.
        }
    }

    /// <summary>
    /// Returns the property from the first row where it is a string; the query finds no such row
    /// when there are no rows or the value is not a string, and then returns null.
    /// </summary>
    private static string? Wmi(string className, string property)
    {
        using var search = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
        using var rows = search.Get();
        foreach (var row in rows)
        {
            using (row)
            {
                if (row[property] is string s) return s;
            }
        }
        return null;
    }

    private static string? SystemDiskSerial()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The first two characters of the Windows folder, such as "C:" from "C:\Windows", name the
        // logical disk; a shorter path falls back to "C:".
        var drive = (windows.Length >= 2 ? windows[..2] : "C:").ToUpperInvariant();

        // The lookup goes from logical disk to its partitions, then from each partition to its
        // physical drive. The first drive serial that is a string is returned.
        using var partitions = new ManagementObjectSearcher(
            $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{drive}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");
        using var parts = partitions.Get();
        foreach (var part in parts)
        {
            using (part)
            {
                using var drives = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{part["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
                using var disks = drives.Get();
                foreach (var disk in disks)
                {
                    using (disk)
                    {
                        if (disk["SerialNumber"] is string s) return s;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when the key or the value is missing, or when the value is not a string.
    /// </summary>
    private static string? MachineGuid()
    {
        using var key = Registry.LocalMachine
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }
}
