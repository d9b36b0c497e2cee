/*
 * Finds windowed processes that are unsigned, outside trusted folders and hold at least 256 KiB of
 * writable executable private memory. It also supplies the folder lists and the game-install
 * check. MemoryIntegrityScanner passes each visible windowed pid through a chain of filters and
 * hands the survivors to LoaderMemoryRules, reporting only when suspects persist across two scans.
 * SteamFolders reads Steam roots from the registry and the library file and caches them for a
 * minute. GameFiles finds the game's installs under those roots and runs every dll and exe in its
 * binary folders through signature rules.
 */
namespace Selsatro.AntiCheat.Service.Windows;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Selsatro.AntiCheat.Layer2;

/// <summary>
/// Windowed programs that are not signed and not in a trusted folder, yet hold a large amount of writable, executable private memory - the mark of code loaded without an image file behind it.
/// </summary>
public sealed class MemoryIntegrityScanner : ILayer2Scanner
{
    private readonly IReadOnlySet<int> _ownPids;
    private readonly Func<string, SignatureState> _signer;
    private readonly Func<IEnumerable<int>> _windowedPids;
    private readonly Func<int, string?> _pathOf;
    private readonly Func<int, long?> _execWritableBytes;
    private readonly Func<int, IReadOnlyList<string>?> _modulesOf;
    private readonly Func<IReadOnlyList<string>> _trustedDirs;
    private readonly Persistence<int> _seen = new(rounds: ThreadRules.ConfirmRounds);

    public MemoryIntegrityScanner(
        IReadOnlySet<int> ownPids,
        Func<string, SignatureState>? signer = null,
        Func<IEnumerable<int>>? windowedPids = null,
        Func<int, string?>? pathOf = null,
        Func<int, long?>? execWritableBytes = null,
        Func<int, IReadOnlyList<string>?>? modulesOf = null,
        Func<IReadOnlyList<string>>? trustedDirs = null)
    {
        _ownPids = ownPids;
        _signer = signer ?? Authenticode.Check;
        _windowedPids = windowedPids ?? WindowedPids;
        _pathOf = pathOf ?? Win32.ProcessPath;
        _execWritableBytes = execWritableBytes ?? ExecWritableBytes;
        _modulesOf = modulesOf ?? ModulesOf;
        // The trusted list is rebuilt through this function on every scan; the Steam roots inside
        // it come from a one-minute cache.
        _trustedDirs = trustedDirs ?? (() => ModuleRules.TrustedDirs(SystemFolders.Windows, SystemFolders.ProgramFiles, SteamFolders.Roots()));
    }

    public string Name => "loaders";
    public bool NeedsGame => true;

    // Every windowed process's memory is opened and walked, which is not cheap: a player's machine has a few dozen.
    public TimeSpan MinGap => TimeSpan.FromSeconds(15);

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        int gamePid = context.GamePid!.Value;
        // Read once per scan, so every process in this pass is judged against the same list.
        IReadOnlyList<string> trusted = _trustedDirs();

        List<int> suspects = [];
        // Distinct guards against an injected source that repeats pids; the default source already
        // returns each pid once.
        foreach (int pid in _windowedPids().Distinct())
        {
            // System processes, the game itself and our own processes are left out; everything else with a window is worth a look.
            if (pid <= 4 || pid == gamePid || _ownPids.Contains(pid))
            {
                continue;
            }

            string? path = _pathOf(pid);
            if (path is null || ModuleRules.InTrustedLocation(path, trusted))
            {
                continue; // gone between enumeration and reading, or a program we already know is not a cheat
            }

            SignatureState signature = _signer(path);
            // Signatures.NotTrusted decides which states count as untrusted; only those go on to
            // the memory read.
            if (!Signatures.NotTrusted(signature))
            {
                continue; // a signed program with a window is not what this class reports
            }

            // A denied read says nothing, and a small amount of such memory is not a finding.
            if (_execWritableBytes(pid) is not { } bytes || bytes < LoaderMemoryRules.MinBytes)
            {
                // For example, 200,000 bytes stops here, while 262,144 bytes (256 KiB) or more
                // goes on; a null from a failed open or read also stops here.
                continue;
            }

            // A failed module listing gives null and skips the process. The list is used only to
            // ask RunsJitCode whether the process runs JIT-compiled code.
            if (_modulesOf(pid) is not { } modules)
            {
                continue;
            }

            // HasWindow is always true here, since every pid comes from the windowed list; the path, signature, byte count and JIT flag come
            // from the reads above, and the trusted list is passed to the rule as well.
            if (LoaderMemoryRules.Suspicious(new LoaderCandidate(
                path, signature, HasWindow: true, bytes, LoaderMemoryRules.RunsJitCode(modules)), trusted))
            {
                suspects.Add(pid);
            }
        }

        // Held through the persistence filter: a process must look like this two scans running before it is reported.
        // The confirmed pids are the offenders, so a correlation can close them.
        var confirmed = _seen.Observe(suspects);
        return confirmed.Count == 0 ? [] : [new Detection("unbacked_loader_memory", confirmed)];
    }

    /// <summary>
    /// Only visible, uncloaked top-level windows count; ToList makes the result a snapshot taken
    /// once per call rather than a lazy query.
    /// </summary>
    private static IEnumerable<int> WindowedPids() => Win32.TopLevelWindows()
        .Where(w => Win32.IsWindowVisible(w.Hwnd) && !Win32.IsCloaked(w.Hwnd))
        .Select(w => w.Pid)
        .Distinct()
        .ToList();

    private static long? ExecWritableBytes(int pid)
    {
        nint handle = Win32.OpenForMemoryMap(pid);
        if (handle == nint.Zero)
        {
            return null;
        }

        // The handle is closed even if the memory walk throws.
        try { return Win32.ExecWritablePrivateBytes(handle); }
        finally { Win32.CloseHandle(handle); }
    }

    private static IReadOnlyList<string>? ModulesOf(int pid)
    {
        try { return Win32.ModulePaths(pid); }
        catch (Win32Exception) { return null; }
    }
}

/// <summary>
/// The roots are held process-wide for one minute; because _roots starts null, the first call
/// always reads.
/// </summary>
public static class SteamFolders
{
    private static IReadOnlyList<string>? _roots;
    private static DateTimeOffset _readAt;

    public static IReadOnlyList<string> Roots()
    {
        if (_roots is not null && DateTimeOffset.UtcNow - _readAt < TimeSpan.FromMinutes(1))
        {
            return _roots;
        }

        // Reader is a struct passed by ref into Add, so every Add appends to the one list held by
        // this local.
        Reader reader;
        reader.roots = [];
        try
        {
            using var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            Add(user?.GetValue("SteamPath") as string, ref reader);
            using var machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            Add(machine?.GetValue("InstallPath") as string, ref reader);
            // ToList copies the roots found so far, because Add appends to the same list during
            // the loop. Only the registry roots are searched for library files, not the libraries
            // found inside them.
            foreach (string root in reader.roots.ToList())
            {
                string library = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                if (File.Exists(library))
                {
                    // Each "path" value is captured and its doubled backslashes collapsed, so a
                    // stored D:\\Games becomes D:\Games.
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(library), "\"path\"\\s+\"([^\"]+)\""))
                    {
                        Add(m.Groups[1].Value.Replace("\\\\", "\\"), ref reader);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        // A read error keeps whatever roots were gathered before it. The time is stamped either
        // way, so a failed read is not retried for a minute.
        _readAt = DateTimeOffset.UtcNow;
        List<string> result = [];
        // Add has already turned slashes into backslashes and trimmed trailing ones, so c:/program
        // files/steam/ becomes c:\program files\steam, and the case-insensitive Distinct then
        // merges it with C:\Program Files\Steam.
        result.AddRange(reader.roots.Distinct(StringComparer.OrdinalIgnoreCase));
        _roots = result;
        return result;
    }

    private static void Add(string? path, ref Reader reader)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            reader.roots.Add(path.Replace('/', '\\').TrimEnd('\\'));
        }
    }

    private struct Reader
    {
        public List<string> roots;
    }
}

public static class GameFiles
{
    public static IReadOnlyList<string> Installs(IEnumerable<string> steamRoots)
    {
        List<string> result = [];
        foreach (string root in steamRoots)
        {
            string manifest = Path.Combine(root, "steamapps", "appmanifest_730.acf");
            if (!File.Exists(manifest))
            {
                continue;
            }

            System.Text.RegularExpressions.Match found = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"");
            // The install folder name comes from the manifest's installdir value, with a fixed
            // name used when that value is missing; the folder must also exist to be listed.
            string installdir = found.Success ? found.Groups[1].Value : "Counter-Strike Global Offensive";
            string install = Path.Combine(root, "steamapps", "common", installdir);
            if (Directory.Exists(install))
            {
                result.Add(install);
            }
        }

        return result;
    }

    /// <summary>
    /// Authenticode supplies both the signature state and the signer subject unless a caller passes
    /// replacements.
    /// </summary>
    public static bool Tampered(IEnumerable<string> steamRoots, Func<string, SignatureState>? signer = null, Func<string, string?>? subject = null) =>
        InstallsTampered(Installs(steamRoots), signer ?? Authenticode.Check, subject ?? Authenticode.SignerSubject);

    public static bool InstallsTampered(IEnumerable<string> installs, Func<string, SignatureState> signer, Func<string, string?> subject)
    {
        foreach (string install in installs)
        {
            foreach (string bin in BinFolders)
            {
                string folder = Path.Combine(install, bin);
                // A missing binary folder is skipped, not treated as tampering.
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                // Only top-level .dll and .exe files are checked, matched by extension without
                // regard to case; subfolders are not entered.
                foreach (string file in Directory.EnumerateFiles(folder).Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
                {
                    SignatureState value = signer(file);
                    string name = Path.GetFileName(file);

                    // A file whose signature is not trusted counts as the game's own only when its
                    // signer is Valve.
                    bool isValve = value == SignatureState.Otherwise && GameFileRules.IsValve(subject(file));
                    // The first file judged tampered ends the whole search with true. The subject
                    // is read only for files whose signature came back Otherwise, because &&
                    // short-circuits.
                    if (GameFileRules.Tampered(name, value, isValve))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private static readonly string[] BinFolders = ["game\\bin\\win64", "game\\csgo\\bin\\win64"];
}

public static class SystemFolders
{
    public static string Windows => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Built from the Program Files path rather than read from the system.
    /// </summary>
    public static string WindowsApps => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");

    public static IEnumerable<string> ProgramFiles =>
    [
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
    ];

    /// <summary>
    /// Adds every Steam root to the Windows Defender folder, reusing the cached Steam roots.
    /// </summary>
    public static IReadOnlyList<string> Protected()
    {
        List<string> result = [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender")];
        result.AddRange(SteamFolders.Roots());
        return result;
    }
}
