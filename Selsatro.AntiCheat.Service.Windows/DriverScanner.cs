/*
 * Decides on each scan whether a risky kernel driver or an input-macro driver is present, using
 * WindowsDriverSource as the default view of the machine. DriverScanner asks the source for loaded
 * driver files, registered services that are loaded and running, the macro device object, and
 * mouse and keyboard upper filters, and feeds each answer to DriverRules. Any single positive
 * check raises the matching detection at once, with no persistence across scans.
 * WindowsDriverSource keeps its list of registered services for 30 seconds between calls.
 */
namespace Selsatro.AntiCheat.Service.Windows;

using System;
using System.Collections.Generic;
using System.Linq;
using Selsatro.AntiCheat.Layer2;

/// <summary>Drivers loaded on this machine - files on disk, mounters that are running, and input drivers.</summary>
internal sealed class WindowsDriverSource : IDriverSource
{
    public IReadOnlyList<string>? LoadedFiles()
    {
        try
        {
            List<string> files = Win32.LoadedDriverFiles();
            // An empty list becomes null, so a read that found nothing counts as no evidence
            // rather than as proof that no driver is loaded; the caller's ?? false then reduces it
            // to false.
            return files.Count == 0 ? null : files;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null; // no privilege or too little room: say nothing
        }
    }

    // Which mounters are installed (registered) - cached so it is not re-read every healthcheck.
    private readonly List<Win32.DriverService> _known = new();
    private DateTimeOffset _listedAt = DateTimeOffset.MinValue;
    private static readonly TimeSpan ListLife = TimeSpan.FromSeconds(30);

    /// <summary>Of the registered named services, which of these have their file right now and whose service is running.</summary>
    public IReadOnlyList<string> RunningRegistered(IReadOnlyList<string> files)
    {
        // Because _listedAt starts at MinValue, the first call always reads the registry; after
        // that the list is reused for up to 30 seconds. It always covers both name sets, whichever
        // set the caller passes.
        if (DateTimeOffset.UtcNow - _listedAt > ListLife)
        {
            _known.Clear();
            _known.AddRange(Win32.DriverServices([.. DriverRules.Vulnerable, .. DriverRules.Macro]));
            _listedAt = DateTimeOffset.UtcNow;
        }

        List<string> running = [];
        // A cached entry counts only when its file name is in the argument list, compared
        // case-insensitively, and its service reports running. The scanner passes the rule name
        // lists here rather than the loaded files, so this route still works when LoadedFiles
        // returned null.
        running.AddRange(_known
            .Where(d => files.Contains(d.File, StringComparer.OrdinalIgnoreCase) && Win32.IsServiceRunning(d.Service))
            .Select(d => d.File));
        return running;
    }

    /// <summary>Whether the mouse-injection driver's device object exists - that it is asking for requests. A macro that rides the mouse driver is on this computer, not in the game.</summary>
    public bool MacroDeviceExists() => Win32.DeviceExists(@"\\.\interception00");

    /// <summary>Filter drivers set in front of mouse and keyboard devices.</summary>
    public IReadOnlyList<string> InputFilters()
    {
        string[] mouse = Win32.ClassUpperFilters("{4D36E96F-E325-11CE-BFC1-08002BE10318}");
        string[] keyboard = Win32.ClassUpperFilters("{4D36E96B-E325-11CE-BFC1-08002BE10318}");
        // Mouse filters come first, then keyboard ones; duplicates are kept.
        return [.. mouse, .. keyboard];
    }
}

/// <summary>
/// What is loaded into the kernel, matters too: a driver with a weakness in it lets the attacker write to kernel memory with an ordinary call, a driver that supplies mouse input is a macro, and an input filter sits in front of every mouse and keyboard signal. Run while people are being checked.
/// </summary>
public sealed class DriverScanner : ILayer2Scanner
{
    private readonly IDriverSource _source;

    public DriverScanner(IDriverSource? source = null) => _source = source ?? new WindowsDriverSource();

    public string Name => "drivers";
    public bool NeedsGame => false;
    public TimeSpan MinGap => TimeSpan.FromSeconds(5);

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        IReadOnlyList<string>? files = _source.LoadedFiles();

        // Two ways each: the file is loaded into the kernel, or its service is running. Either one alone is evidence.
        bool vulnerable = (files?.Any(DriverRules.IsVulnerable) ?? false) || _source.RunningRegistered(DriverRules.Vulnerable).Count > 0;
        // The checks short-circuit in order, so the device probe and the registry filter read
        // happen only when every earlier check found nothing.
        bool macro = (files?.Any(DriverRules.IsMacroDriver) ?? false) || _source.RunningRegistered(DriverRules.Macro).Count > 0 || _source.MacroDeviceExists() || DriverRules.HasMacroFilter(_source.InputFilters());

        List<Detection> detections = [];
        if (vulnerable)
        {
            // The pid list is empty because the finding concerns the machine, not a process.
            detections.Add(new Detection("vulnerable_driver_loaded", Array.Empty<int>()));
        }

        if (macro)
        {
            detections.Add(new Detection("macro_mouse_driver", Array.Empty<int>()));
        }

        return detections;
    }
}
