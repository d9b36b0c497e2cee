using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Security;
using Microsoft.Win32;
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher.Game;

/// <summary>
/// Launching CS2 THROUGH Steam and asking whether it is already running. Registry reads throw
/// nothing, because an absent key is the normal answer.
/// </summary>
public static class SteamGame
{
    /// <summary>Steam's AppID for CS2.</summary>
    const string AppId = "730";

    /// <summary>Whether Steam is installed and CS2 is in its library: the registry first, and when it does not say Ready, the given or detected folders.</summary>
    public static GameReadiness Readiness(string? steamFolder, string? cs2Folder)
    {
        GameReadiness fromRegistry = Readiness();
        // Only Ready is final here: a NoSteam or NoCs2 from the registry still gets the folder
        // search, which may find either one.
        if (fromRegistry == GameReadiness.Ready)
        {
            return fromRegistry;
        }

        SteamPaths paths = SteamLocator.Detect(steamFolder, cs2Folder);
        if (paths.Steam is null)
        {
            return GameReadiness.NoSteam;
        }

        return paths.Cs2 is null ? GameReadiness.NoCs2 : GameReadiness.Ready;
    }

    /// <summary>
    /// Whether Steam knows where it is and has CS2 (AppID 730) installed, read from the registry.
    /// </summary>
    public static GameReadiness Readiness()
    {
        try
        {
            using RegistryKey? steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // Steam counts as present only when SteamExe is a non-empty string; the path itself is
            // not checked on disk.
            if (steam?.GetValue("SteamExe") is not string exe || exe.Length == 0)
            {
                return GameReadiness.NoSteam;
            }

            using RegistryKey? app = Registry.CurrentUser.OpenSubKey($@"Software\Valve\Steam\Apps\{AppId}");
            // Installed must be an int equal to 1; any other type or value reads as NoCs2.
            if (app?.GetValue("Installed") is int installed && installed == 1)
            {
                return GameReadiness.Ready;
            }

            return GameReadiness.NoCs2;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            // A registry that cannot be read is reported as no Steam, which the two-argument
            // overload then re-checks on disk.
            return GameReadiness.NoSteam;
        }
    }

    /// <summary>Whether a CS2 process is currently running.</summary>
    public static bool Cs2Running()
    {
        Process[] processes = Process.GetProcessesByName("cs2");
        // Only the count is needed, so each Process handle is released at once.
        foreach (Process p in processes)
        {
            p.Dispose();
        }

        return processes.Length > 0;
    }

    /// <summary>The Steam connect link for a server, keeping its port. Built from shape-checked parts so the launcher is never handed a malformed URI; null otherwise.</summary>
    internal static string? ConnectLink(string host, int port)
    {
        if (port is < 1 or > 65535 || host.Length is 0 or > 253)
        {
            return null;
        }

        if (!host.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.'))
        {
            return null;
        }

        return $"steam://connect/{host}:{port}";
    }

    /// <summary>Hands the server to Steam; false when it has no usable address or the link did not open.</summary>
    public static bool Connect(PublicServer server)
    {
        if (server.Endpoint is not (var host, var port) || ConnectLink(host, port) is not { } uri)
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            Log.Info($"connect via Steam to {server.Name}");
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Log.Warn($"steam link didn't open", e);
            return false;
        }
    }
}
