/*
 * Runs one launcher update pass against a release channel. It fetches the manifest and its
 * signature, opens them through UpdateCheck.Open and compares the version with the running build.
 * It then downloads each listed file into a per-version folder and checks each one with
 * UpdateCheck.Matches. Every state change goes through Set, which updates State and raises
 * Changed, so a listener sees Checking, Downloading and the final state in that order. Manifest
 * and ReadyFolder are written only by CheckAsync.
 */
using System.Text;
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>States of the launcher's own update.</summary>
public enum UpdateState { Unknown, None, Checking, Downloading, Ready, Failed }

/// <summary>
/// Ask whether a newer launcher exists, fetch it, hold it
/// ready, never install it mid-game.
///
/// The launcher checks: the signed manifest comes first, and the files are
/// fetched — each verified against its signed hash, and rejected if it
/// doesn't match (deleted). Ready only when every file matched; until then
/// the old launcher keeps running.
///
/// All I/O and timing is the service's; the decisions are <see cref="UpdateCheck"/>.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Re-check this often while running.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(20);

    private readonly ApiClient _api;
    private readonly string _publicKeyPem;
    /// <summary>
    /// The channel is used as a path segment in every server URL, for example
    /// /launcher/stable/manifest.json.
    /// </summary>
    private readonly string _channel;

    public UpdateService(ApiClient api, string publicKeyPem, string channel = "stable")
    {
        _api = api;
        _publicKeyPem = publicKeyPem;
        _channel = channel;
    }

    public UpdateState State { get; private set; } = UpdateState.Unknown;

    /// <summary>The manifest of the version that is <c>Ready</c> (its notes go to the launcher).</summary>
    public UpdateManifest? Manifest { get; private set; }

    /// <summary>Where the new build lives on disk once it is ready; null while it isn't.</summary>
    public string? ReadyFolder { get; private set; }

    public event EventHandler? Changed;

    /// <summary>
    /// One check-and-fetch. An unreachable server leaves the state at
    /// <c>None</c>; a bad signature and a half-downloaded update leave it
    /// at <c>Failed</c>.
    /// </summary>
    public async Task<UpdateState> CheckAsync(CancellationToken ct = default)
    {
        Set(UpdateState.Checking);
        var manifest = await _api.GetBytesAsync($"/launcher/{_channel}/manifest.json", ct);
        var sig = await _api.GetBytesAsync($"/launcher/{_channel}/manifest.sig", ct);
        if (manifest == null || sig == null) return Set(UpdateState.None);

        // The signature arrives as bytes and is read as ASCII base64 text.
        var m = UpdateCheck.Open(manifest, Encoding.ASCII.GetString(sig), _publicKeyPem);
        if (m == null)
        {
            Log.Warn("update manifest refused (signature or content)");
            return Set(UpdateState.Failed);
        }
        // Manifest is assigned before the version comparison, so it also holds an opened manifest
        // when the pass ends at None.
        Manifest = m;
        if (!AppVersion.Newer(AppVersion.Current, m.Version))
            return Set(UpdateState.None);

        // The folder name is the normalized three-part version: a manifest version "2.4" parses to
        // 2.4.0 and lands in Updates/2.4.0. Parse is never null here because Open already rejected
        // versions that don't parse.
        var folder = Path.Combine(AppPaths.Updates, AppVersion.Parse(m.Version)!.ToString(3));
        Directory.CreateDirectory(folder);
        Set(UpdateState.Downloading);

        foreach (var f in m.Files)
        {
            var target = Path.Combine(folder, f.Path);
            // A file that is already present with the right size and hash is kept, so a later pass
            // resumes where an earlier one stopped.
            if (UpdateCheck.Matches(target, f)) continue;

            byte[]? data = null;
            // Downloads fail softly, so retry a couple of times, then give
            // up on the whole update — the old launcher keeps going.
            for (var attempt = 1; attempt <= 3 && data == null; attempt++)
            {
                data = await _api.GetBytesAsync(
                    $"/launcher/{_channel}/{AppVersion.Parse(m.Version)!.ToString(3)}/{f.Path.Replace('\\', '/')}",
                    ct, ApiClient.DownloadTimeout);
                // Waits 3 s after the first miss and 6 s after the second; no wait follows the
                // third.
                if (data == null && attempt < 3) await Task.Delay(TimeSpan.FromSeconds(3 * attempt), ct);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (data != null) await File.WriteAllBytesAsync(target, data, ct);

            // When all three downloads failed nothing is written, and this check then fails on a
            // missing file and on a stale one alike.
            if (!UpdateCheck.Matches(target, f))
            {
                Log.Warn($"update file {f.Path} didn't match; deleted");
                try { File.Delete(target); } catch (IOException) { /* empty anyway */ }
                return Set(UpdateState.Failed);
            }
            data = null;
        }

        ReadyFolder = folder;
        UpdateNotesStore.Save(m);
        Log.Info($"update {m.Version} ready");
        return Set(UpdateState.Ready);
    }

    private UpdateState Set(UpdateState s)
    {
        State = s;
        Changed?.Invoke(this, EventArgs.Empty);
        return s;
    }
}
