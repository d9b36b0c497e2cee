/*
 * Settings: saved and loaded as settings.json with their cleaning on the way in and out, an
 * unreadable file falling back to defaults and kept aside as .bad.
 */
using Selsatro.Launcher;

namespace Selsatro.Tests.Core;

/// <summary>
/// Runs in the AppPaths collection, so it is not run alongside the other tests that write settings
/// under the same paths.
/// </summary>
[Collection("AppPaths")]
public sealed class SettingsStoreTests : TempRoot
{
    [Fact]
    public void Save_then_Load_round_trips_what_a_player_can_set_and_cleans_the_rest()
    {
        var fav = Guid.NewGuid().ToString();
        // The input includes an unsupported language, a duplicate and a non-Guid favorite, a
        // non-Guid last server and a Steam folder without steam.exe.
        SettingsStore.Save(new LauncherSettings
        {
            Language = "de", UpdateChannel = "beta", Theme = ThemeChoice.Dark, MvpVolume = 35,
            Favorites = [fav, fav, "not-a-guid"], LastServerId = "nope", SteamFolder = Root,
            LastNewsAt = DateTimeOffset.UnixEpoch, WindowBounds = new(1, 2, 3, 4, true),
        });

        // The enum is written by name in lower case, in indented JSON.
        Assert.Contains("\"theme\": \"dark\"", File.ReadAllText(AppPaths.Settings));
        var s = SettingsStore.Load();
        // "de" comes back as "fa", and the beta channel is kept.
        Assert.Equal(("fa", "beta", ThemeChoice.Dark, 35), (s.Language, s.UpdateChannel, s.Theme, s.MvpVolume));
        Assert.Equal([fav], s.Favorites);
        // "nope" is not a Guid, and Root lacks steam.exe here, so both are cleared.
        Assert.Equal((null, null), (s.LastServerId, s.SteamFolder));
        Assert.Equal((DateTimeOffset.UnixEpoch, new WindowBounds(1, 2, 3, 4, true)), (s.LastNewsAt, s.WindowBounds));
    }

    [Fact]
    public void Load_takes_a_hand_written_file_with_numbers_for_enums_and_cleans_it()
    {
        Directory.CreateDirectory(Root);
        // The number 1 reads as Light, null favorites become empty, and the unknown channel falls
        // back to stable.
        File.WriteAllText(AppPaths.Settings, """{"language":"en","theme":1,"favorites":null,"updateChannel":"nightly"}""");

        var s = SettingsStore.Load();

        Assert.Equal(("en", ThemeChoice.Light, "stable"), (s.Language, s.Theme, s.UpdateChannel));
        Assert.Empty(s.Favorites);
        Assert.True(s.CloseToTray);   // missing properties keep their defaults
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"theme":"purple"}""")]
    public void An_unreadable_file_gives_defaults_and_is_kept_aside(string text)
    {
        // Covers both broken JSON and well-formed JSON with an unknown enum name.
        File.WriteAllText(AppPaths.Settings, text);

        Assert.Equal(new LauncherSettings().Language, SettingsStore.Load().Language);
        // The bad text is kept byte for byte beside the settings file.
        Assert.Equal(text, File.ReadAllText(AppPaths.Settings + ".bad"));
    }

    [Fact]
    public void Clean_keeps_real_Steam_and_CS2_folders_and_at_most_50_favorites()
    {
        // An empty steam.exe is enough to keep Root as a Steam folder.
        File.WriteAllText(Path.Combine(Root, "steam.exe"), "");
        var cs2 = Directory.CreateDirectory(Path.Combine(Root, "steamapps", "common", "Counter-Strike Global Offensive")).FullName;
        var favs = Enumerable.Range(0, 60).Select(_ => Guid.NewGuid().ToString()).ToList();
        var id = Guid.NewGuid().ToString();

        var s = SettingsStore.Clean(new LauncherSettings { SteamFolder = Root, Cs2Folder = cs2, Favorites = favs, LastServerId = id });

        Assert.Equal((Root, cs2, id), (s.SteamFolder, s.Cs2Folder, s.LastServerId));
        // The first 50 are kept in their order.
        Assert.Equal(favs.Take(50), s.Favorites);
        // A Cs2Folder that is not the CS2 folder is cleared.
        Assert.Null(SettingsStore.Clean(new LauncherSettings { Cs2Folder = Root }).Cs2Folder);
    }
}
