/*
 * Polls the site for MVP moments while the Player is signed in and the game runs, downloads the
 * chosen track into a capped cache and plays it at the Player's volume. RunAsync drives PollAsync
 * on a 3-second timer. PollAsync keeps a sequence cursor in _seen, picks the newest eligible
 * moment and hands its address to EnsureAsync, which accepts one address shape, checks size and
 * leading bytes with Kind, and trims the folder. PreviewAsync and SetVolume reuse the same player
 * and cache.
 */
using System.IO;
using System.Text.RegularExpressions;
using Selsatro.Launcher.Api;

namespace Selsatro.Launcher;

/// <summary>
/// What the site gives back when asked for new moments: the newest sequence number it knows
/// and the moments after the one asked about.
/// </summary>
public sealed record MvpEventsReply(long Latest, List<MvpEventItem> Events);

/// <summary>
/// Seq feeds the cursor, Url goes to EnsureAsync and DurationMs to PlayLength. Mine marks the
/// Player's own moment, which plays even when MvpOthers is off.
/// </summary>
public sealed record MvpEventItem(long Seq, string SteamId64, string Url, int DurationMs, bool Mine);

/// <summary>
/// Watches for other players' MVP moments and plays their custom track while the game is running.
/// The site holds the queue, so a track one Player saved reaches every other Player's launcher:
/// this asks for what is new, downloads the newest one that should be heard and plays it for as
/// long as the site said it lasts.
///
/// The volume is the Player's own, so a loud track from anyone still plays at a level they chose
/// rather than at the level its uploader picked.
/// </summary>
public sealed partial class MvpMusicService
{
    private readonly ApiClient _api;
    private readonly IMvpPlayer _player;
    private readonly string? _folder;
    /// <summary>
    /// Set to the reply's Latest on the first poll, then raised to every Seq seen, and put back to
    /// -1 by RunAsync whenever polling pauses.
    /// </summary>
    private long _seen = -1;   // negative until the first poll, so switching this on does not play anyone's old moments.

    /// <summary>The longest a track is played. A track should not be able to sit there forever
    /// just because something mislabelled its length.</summary>
    public const int MaxPlayMs = 15000;

    /// <summary>How long the sound check plays for.</summary>
    public const int PreviewMs = 2500;

    /// <summary>Three megabytes is far more than a five-second track is, so anything larger is
    /// not one of ours and gets refused rather than filling the player's disk.</summary>
    public const int MaxBytes = 3 * 1024 * 1024;

    /// <summary>How many cached files are kept.</summary>
    public const int KeepFiles = 40;
    private const string ChimeName = "volume-sample.wav";

    public MvpMusicService(ApiClient api, IMvpPlayer player, string? folder = null)
    {
        _api = api;
        _player = player;
        _folder = folder;
    }

    public string Folder => _folder ?? Path.Combine(AppPaths.Cache, "mvp");

    /// <summary>The only addresses this will follow, so a reply cannot point the launcher anywhere else.</summary>
    [GeneratedRegex(@"^/api/public/mvp/tracks/(?<id>[0-9a-fA-F-]{36})/audio$")]
    private static partial Regex Address();

    /// <summary>Plays whatever new moment should be heard, and remembers that it has been considered
    /// so the same ones are never heard twice. Does nothing until the Player has asked to hear this.</summary>
    public async Task PollAsync(LauncherSettings settings, CancellationToken ct)
    {
        // While the cursor is negative the request asks from 0. A failed or empty reply leaves the
        // cursor as it was.
        var r = await _api.GetAsync<MvpEventsReply>($"/api/launcher/mvp?after={Math.Max(_seen, 0)}", ct, auth: true);
        if (!r.Ok || r.Value is null) return;

        // The first answer is only a baseline. Without one, turning the setting on would play
        // every moment since the Player last uploaded at the same moment.
        if (_seen < 0) { _seen = r.Value.Latest; return; }

        MvpEventItem? play = null;
        // Every moment moves the cursor, skipped or not, so none is offered twice, and the last
        // eligible one in Seq order is kept. With 7, 8 and 9, where only 9 is someone else's and
        // MvpOthers is off, 8 plays and the cursor ends at 9.
        foreach (var e in r.Value.Events.OrderBy(e => e.Seq))
        {
            _seen = Math.Max(_seen, e.Seq);
            if (!settings.MvpMusic || (!e.Mine && !settings.MvpOthers)) continue;
            play = e;
        }
        if (play is null) return;

        // A refused or failed download plays nothing, and the cursor has already passed it.
        // PlayLength turns 5000 ms into 5300, and 0 or less into MaxPlayMs.
        if (await EnsureAsync(play.Url, ct) is { } file)
            _player.Play(file, Math.Clamp(settings.MvpVolume, 0, 100), PlayLength(play.DurationMs));
    }

    /// <summary>How long to play for. The site's own length is trusted so a track is heard whole,
    /// but never past the ceiling, and a length it did not know means the ceiling.</summary>
    public static int PlayLength(int durationMs)
        // A little past the end, because stopping the instant a track ends cuts off its tail.
        => durationMs is <= 0 or >= MaxPlayMs ? MaxPlayMs : Math.Min(durationMs + 300, MaxPlayMs);

    /// <summary>
    /// Plays one of the Player's own tracks so they can judge the sound at the level playback
    /// starts at, without saving it first. If nothing of their own is cached yet, the
    /// launcher's own sound is used instead: the thing to judge is their setting, and that
    /// is the same whatever the file.
    /// </summary>
    public async Task PreviewAsync(int volumePercent)
    {
        if (_player.Playing) return;   // The track that just played is still sounding. Two at once is the same sound twice over.
        try
        {
            Directory.CreateDirectory(Folder);
            // The newest cached .mp3 or .wav by write time, whoever's track it is, leaving out the
            // chime.
            var pick = new DirectoryInfo(Folder).GetFiles()
                .Where(f => f.Extension is ".mp3" or ".wav" && f.Name != ChimeName)
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            // With nothing cached, the chime is written once and reused after that. Any
            // IOException here ends the preview silently.
            string file = pick?.FullName ?? Path.Combine(Folder, ChimeName);
            // Long enough to hear, short enough that trying three volumes in a row does not mean
            // sitting through it.
            if (pick is null && !File.Exists(file)) await File.WriteAllBytesAsync(file, Chime());
            _player.Play(file, Math.Clamp(volumePercent, 0, 100), PreviewMs);
        }
        catch (IOException) { }
    }

    /// <summary>The launcher's own sound, a rising pair of tones.</summary>
    public static byte[] Chime()
    {
        (double Hz, double Start, double Length)[] tones = { (660, 0, 0.45), (880, 0.35, 0.55) };
        const int Rate = 22050;
        const double Total = 0.95;
        // 22050 samples a second for 0.95 s gives 20947 16-bit samples. The first tone fills
        // samples 0 to 9921 and the second starts at 7717, so they overlap for about 0.1 s. The
        // second tone's end at 22050 is cut to the array length.
        var data = new short[(int)(Rate * Total)];
        foreach (var (hz, start, len) in tones)
            for (int i = (int)(start * Rate); i < Math.Min(data.Length, (int)((start + len) * Rate)); i++)
            {
                // t is seconds since this tone began, so the envelope rises over 20 ms and falls
                // with the square of the fraction left, reaching 0 at len.
                double t = i / (double)Rate - start;
                // A short attack and a steady fade, so it does not click as it starts or stops.
                double env = Math.Min(1, t / 0.02) * Math.Pow(1 - t / len, 2);
                // Added on top rather than assigned, so the two tones can cross over where they overlap.
                data[i] = (short)Math.Clamp(data[i] + Math.Sin(2 * Math.PI * hz * t) * env * 9000, -32768, 32767);
            }

        using var stream = new MemoryStream();
        using var wav = new BinaryWriter(stream);
        // The 44-byte RIFF/WAVE header: RIFF size of 36 plus the data bytes, a 16-byte fmt chunk
        // of PCM (1), one channel, the rate, Rate*2 bytes a second, 2-byte blocks and 16 bits,
        // then the data byte count.
        wav.Write("RIFF"u8); wav.Write(36 + data.Length * 2);
        wav.Write("WAVEfmt "u8); wav.Write(16); wav.Write((short)1); wav.Write((short)1);
        wav.Write(Rate); wav.Write(Rate * 2); wav.Write((short)2); wav.Write((short)16);
        wav.Write("data"u8); wav.Write(data.Length * 2);
        foreach (var s in data) wav.Write(s);
        return stream.ToArray();
    }

    /// <summary>Sets the volume of whatever is playing, for when the settings page changes it.</summary>
    public void SetVolume(int volumePercent) => _player.SetVolume(Math.Clamp(volumePercent, 0, 100));

    public static readonly TimeSpan Every = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Keeps the launcher listening while the Player is signed in and the game is running, and
    /// forgets what it has seen the rest of the time.
    /// </summary>
    public async Task RunAsync(Func<bool> signedIn, Func<bool> gameRunning, Func<LauncherSettings> settings,
        CancellationToken ct)
    {
        // Cancelling ct makes WaitForNextTickAsync throw, and the outer catch turns that into a
        // quiet return.
        using var timer = new PeriodicTimer(Every);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // The first poll after a pause is a fresh baseline, so nothing from while the game
                // was closed plays.
                if (!signedIn() || !gameRunning()) { _seen = -1; continue; }
                // Any other failure is logged, and the loop waits for the next tick.
                try { await PollAsync(settings(), ct); }
                catch (Exception e) when (e is not OperationCanceledException)
                { Log.Warn("mvp: " + e.GetType().Name + ": " + e.Message); }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Makes sure the track is in the cache and returns its path, or gives nothing if the
    /// address is not one of ours or the file is not.
    /// </summary>
    public async Task<string?> EnsureAsync(string address, CancellationToken ct)
    {
        // Only this exact relative path matches, anchored at both ends, with a 36-character id of
        // hex digits and hyphens. Anything else returns null before any request is made.
        var m = Address().Match(address);
        if (!m.Success) return null;
        string id = m.Groups["id"].Value.ToLowerInvariant();   // A track has one audio address, but not one spelling, and two spellings saved twice.

        Directory.CreateDirectory(Folder);
        foreach (var ext in new[] { "mp3", "wav" })
        {
            string existing = Path.Combine(Folder, id + "." + ext);
            if (File.Exists(existing)) return existing;
        }

        var bytes = await _api.GetBytesAsync(address, ct, TimeSpan.FromSeconds(20));
        // A missing or empty reply, or one over MaxBytes (3,145,728 bytes), is refused. A cached
        // copy under either extension has already been returned above.
        if (bytes is null || bytes.Length == 0 || bytes.Length > MaxBytes) return null;

        var kind = Kind(bytes);
        if (kind is null) return null;

        string file = Path.Combine(Folder, id + "." + kind);
        try
        {
            await File.WriteAllBytesAsync(file, bytes, ct);
            // Trim swallows its own IOException, so this catch covers the write.
            Trim();
        }
        catch (IOException) { return null; }
        return file;
    }

    /// <summary>
    /// Says what a file actually is from what it starts with, because the address only says what
    /// the track was picked as: another client can post anything up here and give it an honest
    /// name, and it must not then be played as whatever the name claims.
    /// </summary>
    public static string? Kind(ReadOnlySpan<byte> head)
    {
        // A head shorter than a check needs fails that check without throwing. So two bytes FF FB
        // still pass the frame test below, because FB masked with E0 is E0.
        if (head.Length >= 12 && head[..4].SequenceEqual("RIFF"u8) && head[8..12].SequenceEqual("WAVE"u8)) return "wav";
        if (head.Length >= 3 && head[..3].SequenceEqual("ID3"u8)) return "mp3";
        // An MP3 with no tag starts straight in on a frame: eleven 1s across the first 16 bits.
        if (head.Length >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0) return "mp3";
        return null;
    }

    /// <summary>Keeps the folder to the newest few files, because the site never removes a track.</summary>
    private void Trim()
    {
        try
        {
            // Newest first by write time. Everything after the first 40 is deleted, the chime file
            // included once it is old enough.
            foreach (var old in new DirectoryInfo(Folder).GetFiles()
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles))
                old.Delete();
        }
        catch (IOException) { }
    }
}
