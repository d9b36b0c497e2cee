/*
 * Reports running processes whose image looks like a known cheat tool, returning at most one
 * "cheat_tool_open" detection that lists every flagged pid. For each pid, the image's name and
 * version resources are matched first and the result is cached per (pid, path). Unmatched images
 * go to the budgeted hash check, which shares one stopwatch across the whole round. Matches by
 * name or window text are dropped when the file has a trusted signature and still fails to match
 * once it is marked validly signed. Version resources are cached across instances, keyed by path
 * and write time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

public sealed partial class ProcessScanner : ILayer2Scanner
{
    /// <summary>
    /// Static, so every scanner instance shares it; keyed by VersionKey's "path|ticks" string
    /// without regard to case, and emptied wholesale once it passes 3000 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string? OriginalFilename, string? FileDescription, string? ProductName)> Versions
        = new(StringComparer.OrdinalIgnoreCase);

    // A PE that has been hashed (or exceeded the cap) needn't be hashed again while its
    // size and write time stay the same.
    private static readonly ConcurrentDictionary<(string Path, long Size, long Ticks), bool> Fingerprinted = new();

    // The most that one round of the hashing sweep may spend reading executables. Hashing is
    // useful, but the agent shares the client's machine and must never degrade it; whatever
    // does not fit the budget is simply examined on the next round.
    private const long MaxHashedBytes = 96 * 1024 * 1024;
    private static readonly TimeSpan HashBudgetPerRound = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Keyed by pid and path together, so a reused pid that now runs a different image is matched
    /// again; the cached verdict never takes window text into account.
    /// </summary>
    private IReadOnlySet<int> _own;
    private readonly Func<string, SignatureState> _signer;
    private readonly Dictionary<(int, string), bool> _fileMatches = new();
    private readonly Func<IEnumerable<int>>? _processIds;

    /// <summary>
    /// Both the signature check and the pid source can be swapped in; by default they are
    /// Authenticode.Check and a snapshot from Process.GetProcesses.
    /// </summary>
    public ProcessScanner(IReadOnlySet<int> ownPids, Func<string, SignatureState>? signer = null, Func<IEnumerable<int>>? processIds = null)
    { _own = ownPids; _processIds = processIds; _signer = signer ?? Authenticode.Check; }

    public string Name => "processes";
    public bool NeedsGame => false;

    public IReadOnlyList<Detection> Scan(ScanContext context)
    {
        var windows = WindowTexts();
        var flagged = new List<int>();
        var pids = _processIds is null ? ProcessIds() : _processIds();
        // Caches are dropped wholesale once they pass their bound, before any lookups happen.
        if (_fileMatches.Count > 3000) _fileMatches.Clear();
        if (Fingerprinted.Count > 6000) Fingerprinted.Clear();
        // Started once before the loop and handed to every hash check, so the time spent hashing
        // is counted across the whole round and not per process.
        var elapsed = Stopwatch.StartNew();

        foreach (var pid in pids)
        {
            // Skips pids 4 and below and the agent's own processes.
            if (pid <= 4 || _own.Contains(pid)) continue;
            var path = Win32.ProcessPath(pid);
            if (path is null) continue;

            var texts = windows.GetValueOrDefault(pid) ?? new List<string>();
            if (!_fileMatches.TryGetValue((pid, path), out var matched))
                _fileMatches[(pid, path)] = matched = CheatSignatures.Find(IdentityOf(path, [])) is not null;
            // A hash hit is only tried when the name did not match, and it flags the pid at once
            // with no signature exemption.
            if (!matched && CheatSignatures.HashCount > 0 && IsKnownCheatFile(path, elapsed))
                flagged.Add(pid);
            else if (matched || (texts.Count > 0 && CheatSignatures.FindInWindowText(texts) is not null))
            {
                // Window text is added only here. Example: a trusted-signed image whose window
                // title matches cheat text, but which no longer matches once ValidlySigned is
                // true, is skipped.
                var identity = IdentityOf(path, texts);
                if (_signer(path) == SignatureState.Trusted
                    && CheatSignatures.Find(identity with { ValidlySigned = true }) is null)
                    continue;   // a trusted publisher's program named like cheat text: benign
                flagged.Add(pid);
            }
        }

        // All flagged pids share one detection; an empty round returns no detection at all.
        return flagged.Count == 0
            ? [] : [new Detection("cheat_tool_open", flagged)];
    }

    public static ProcessIdentity IdentityOf(string path, IReadOnlyList<string> windowText)
    {
        // A size limit only: once there are more than 3000 entries everything is dropped,
        // including entries that are still current.
        if (Versions.Count > 3000) Versions.Clear();     // a bound, not an expiry
        var version = Versions.GetOrAdd(VersionKey(path), _ =>
        {
            try
            {
                // Any other exception escapes GetOrAdd without being cached; IO and access
                // failures are cached as three nulls.
                var info = FileVersionInfo.GetVersionInfo(path);
                return (info.OriginalFilename, info.FileDescription, info.ProductName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return (null, null, null); }
        });
        return new ProcessIdentity(
            FileName: Path.GetFileName(path),
            OriginalFilename: version.OriginalFilename,
            Description: version.FileDescription,
            Product: version.ProductName,
            WindowText: windowText,
            ValidlySigned: false);
    }

    // The same image at a different version is a different file, so the version comes along.
    private static string VersionKey(string path)
    {
        // When the write time can't be read, the bare path is the key, so it shares an entry with
        // no versioned key.
        try { return $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return path; }
    }

    internal static IEnumerable<int> ProcessIds()
    {
        var all = Process.GetProcesses();
        try
        {
            // ToList forces the ids out before the finally block disposes the Process objects; a
            // lazy Select would read disposed objects.
            return all.Select(static p => p.Id).ToList();
        }
        finally
        {
            foreach (var process in all) process.Dispose();
        }
    }

    // one enumeration yields every window's text for all processes. at most 8 texts per pid
    // (a trainer can host several windows).
    private static Dictionary<int, List<string>> WindowTexts()
    {
        var result = new Dictionary<int, List<string>>();
        foreach (var (window, pid) in Win32.TopLevelWindows())
        {
            // A pid gets an entry as soon as it owns a window, even one with no text or class
            // name.
            if (!result.TryGetValue(pid, out var list)) result[pid] = list = [];
            if (list.Count >= 8) continue;
            var text = Win32.WindowText(window);
            var cls = Win32.WindowClass(window);
            if (text.Length > 0) list.Add(text);
            if (cls.Length > 0) list.Add(cls);
        }
        return result;
    }
}
