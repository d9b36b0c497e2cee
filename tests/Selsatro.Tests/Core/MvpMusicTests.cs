/*
 * MVP music: the moments poll (first answer is only a baseline, then the last eligible moment
 * plays), the clip download with its address and content checks, and the preview chime, with a
 * test IMvpPlayer. RunAsync's 3-second timer is left out: it only calls PollAsync.
 */
using Selsatro.Launcher;

namespace Selsatro.Tests.Core;

/// <summary>
/// TempRoot points AppPaths at a temp folder, so this class joins the collection.
/// </summary>
[Collection("AppPaths")]
public sealed class MvpMusicTests : TempRoot
{
    /// <summary>
    /// Records each Play call instead of making sound; Playing is always false.
    /// </summary>
    private sealed class Player : IMvpPlayer
    {
        public List<(string File, int Volume, int MaxMs)> Played { get; } = new();
        public void Play(string file, int volumePercent, int maxMs) => Played.Add((file, volumePercent, maxMs));
        public void SetVolume(int volumePercent) { }
        public void Stop() { }
        public bool Playing => false;
    }

    private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private const string Track = "/api/public/mvp/tracks/" + Id + "/audio";
    private readonly Http2 site = new();
    private readonly Player player = new();

    /// <summary>
    /// Builds one moment's JSON for a fixed player and Track, with a default duration of 5000 ms.
    /// </summary>
    private static string Moment(int seq, bool mine, int ms = 5000) =>
        $$"""{"seq":{{seq}},"steamId64":"7656119","url":"{{Track}}","durationMs":{{ms}},"mine":{{(mine ? "true" : "false")}}}""";

    [Fact]
    public async Task PollAsync_sets_a_baseline_then_plays_the_last_moment_the_settings_allow()
    {
        var mvp = new MvpMusicService(site.Client(), player);
        // Others' moments are off, and a volume of 140 is out of range.
        var settings = new LauncherSettings { MvpOthers = false, MvpVolume = 140 };
        // The first poll, after=0, only records latest 6 and plays nothing, even though its event
        // is mine.
        site.Set("/api/launcher/mvp?after=0", $$"""{"latest":6,"events":[{{Moment(6, true)}}]}""");
        // With MvpOthers off, only seq 8 (mine) qualifies among 9, 7 and 8.
        site.Set("/api/launcher/mvp?after=6",
            $$"""{"latest":9,"events":[{{Moment(9, false)}},{{Moment(7, false)}},{{Moment(8, true, 5000)}}]}""");
        site.Set(Track, "ID3 an mp3 clip"u8.ToArray());

        await mvp.PollAsync(settings, default);
        Assert.Empty(player.Played);

        await mvp.PollAsync(settings, default);
        // The clip is saved as id.mp3, the volume 140 is capped at 100, and 5000 ms plays for
        // 5300.
        Assert.Equal((Path.Combine(mvp.Folder, Id + ".mp3"), 100, 5300), Assert.Single(player.Played));

        await mvp.PollAsync(settings, default);
        // The next poll asks after the reported latest (9), not after the seq that played (8).
        Assert.Equal("/api/launcher/mvp?after=9", site.Asked[^1]);
    }

    [Theory]
    [InlineData(Track, "not audio at all")]
    [InlineData("https://elsewhere.example/api/public/mvp/tracks/" + Id + "/audio", "ID3 clip")]
    [InlineData("/api/public/mvp/tracks/../../x/audio", "ID3 clip")]
    public async Task EnsureAsync_refuses_other_addresses_and_files_that_are_not_audio(string address, string body)
    {
        site.Set(address, body);

        Assert.Null(await new MvpMusicService(site.Client(), player).EnsureAsync(address, default));
        // The right address with a non-audio body is fetched once and then refused, while another
        // host or a ".." path is refused with no request.
        Assert.Equal(address == Track ? 1 : 0, site.Asked.Count);
    }

    [Fact]
    public async Task PreviewAsync_with_nothing_cached_plays_the_chime()
    {
        var mvp = new MvpMusicService(site.Client(), player);

        // With no clip cached, a chime file is written and played; a volume of -5 comes out as 0.
        await mvp.PreviewAsync(-5);

        var (file, volume, ms) = Assert.Single(player.Played);
        Assert.Equal(("wav", 0, MvpMusicService.PreviewMs), (MvpMusicService.Kind(File.ReadAllBytes(file)), volume, ms));
    }

    /// <summary>
    /// Kind judges by leading bytes only, and the two null cases differ from, or stop short of, the
    /// accepted headers above them.
    /// </summary>
    [Theory]
    [InlineData("52494646000000005741564566", "wav")]
    [InlineData("494433", "mp3")]
    [InlineData("FFFB", "mp3")]
    [InlineData("FF1B00", null)]
    [InlineData("5249464600000000", null)]
    public void Kind_goes_by_the_first_bytes(string hex, string? kind) =>
        Assert.Equal(kind, MvpMusicService.Kind(Convert.FromHexString(hex)));

    /// <summary>
    /// 5000 ms gains a 300 ms tail; a duration of 0 plays for the full MaxPlayMs, and MaxPlayMs
    /// itself stays at the cap.
    /// </summary>
    [Theory]
    [InlineData(5000, 5300)]
    [InlineData(0, MvpMusicService.MaxPlayMs)]
    [InlineData(MvpMusicService.MaxPlayMs, MvpMusicService.MaxPlayMs)]
    public void PlayLength_adds_a_tail_and_caps(int durationMs, int played) =>
        Assert.Equal(played, MvpMusicService.PlayLength(durationMs));
}
