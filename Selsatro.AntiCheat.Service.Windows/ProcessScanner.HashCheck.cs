/*
 * The hash check of ProcessScanner: an image's SHA-256 against the published hash list
 * (CheatSignatures.FindByHash), within the round's reading budget.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;

public sealed partial class ProcessScanner
{
    /// <summary>
    /// Whether the file's hash is a known cheat's. A file above MaxHashedBytes is never read. Once
    /// the round has spent HashBudgetPerRound, a file not yet fingerprinted waits for a later round.
    /// </summary>
    private static bool IsKnownCheatFile(string path, Stopwatch elapsed)
    {
        try
        {
            var file = new FileInfo(path);
            var key = (path, file.Length, file.LastWriteTimeUtc.Ticks);
            if (Fingerprinted.TryGetValue(key, out var known)) return known;
            if (file.Length > MaxHashedBytes) return Fingerprinted[key] = false;
            if (elapsed.Elapsed > HashBudgetPerRound) return false;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Fingerprinted[key] = CheatSignatures.FindByHash(Convert.ToHexStringLower(SHA256.HashData(stream))) is not null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
