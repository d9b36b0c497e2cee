/*
 * The display and version rules behind the jobs: ranks, maps, Persian ordinals, help filtering,
 * version comparison, update paths, and Steam library parsing from libraryfolders.vdf.
 */
using Selsatro.Launcher;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Game;

namespace Selsatro.Tests.Core;

/// <summary>
/// Runs in the AppPaths collection, so xunit keeps it from running beside the other tests that use
/// those paths.
/// </summary>
[Collection("AppPaths")]
public sealed class RulesTests : TempRoot
{
    /// <summary>
    /// Negative xp clamps to rank 0 with no progress, and 999 is nearly through band 0. 17,500 sits
    /// exactly at the start of band 6, and 1,000,000 lands in the top band (17) with progress
    /// capped at 1.
    /// </summary>
    [Theory]
    [InlineData(-5, 0, 0.0)]
    [InlineData(999, 0, 0.999)]
    [InlineData(5000, 3, 0.1667)]
    [InlineData(17_500, 6, 0.0)]
    [InlineData(1_000_000, 17, 1.0)]
    public void Ranks_by_xp_with_progress_through_the_band(int xp, int index, double progress)
    {
        Assert.Equal(index, Ranks.IndexFor(xp));
        Assert.Equal(progress, Ranks.Progress(xp), 3);
        // Name lookup ignores case: the upper-cased name maps back to the same index.
        Assert.Equal(index, Ranks.IndexByName(Ranks.Names[index].ToUpperInvariant()));
        // Thresholds, Names and Shields must have one count. Single() throws if Names and Shields
        // differ, and the Equal fails if Thresholds differs.
        Assert.Equal(Ranks.Thresholds.Count, new[] { Ranks.Names.Count, Ranks.Shields.Count }.Distinct().Single());
    }

    /// <summary>
    /// A Duel server gets duel art whatever its map, while a Public server keeps its map despite a
    /// prop hunt name. For Fun servers, prop hunt names in Latin or Persian choose prop hunt art by
    /// map, with vertigo falling back to mirage. Deathmatch in the name beats surf, and surf or
    /// bhop names and surf_ maps lead to surf art. aim_ maps use aim_botz, and other maps keep
    /// their own.
    /// </summary>
    [Theory]
    [InlineData(ServerKind.Duel, "Arena", "de_dust2", "duel_1v1")]
    [InlineData(ServerKind.Public, "Prop Hunt", "de_nuke", "de_nuke")]
    [InlineData(ServerKind.Fun, "Prop-Hunt #2", "de_nuke", "prophunt_nuke")]
    [InlineData(ServerKind.Fun, "پراپ هانت", "de_vertigo", "prophunt_mirage")]
    [InlineData(ServerKind.Fun, "Surf Deathmatch", "surf_x", "fun_deathmatch")]
    [InlineData(ServerKind.Fun, "Bhop Heaven", "de_train", "surf_how2surf")]
    [InlineData(ServerKind.Fun, "Party", "surf_kitsune", "surf_how2surf")]
    [InlineData(ServerKind.Fun, "Party", "aim_map", "aim_botz")]
    [InlineData(ServerKind.Fun, "Party", "de_train", "de_train")]
    public void Map_art_follows_kind_name_and_map_and_has_art(ServerKind kind, string name, string map, string key)
    {
        Assert.Equal(key, Maps.ArtKey(kind, name, map));
        // Each chosen key must also have a picture under that same key.
        Assert.Equal(key, Maps.Info(key).Picture);
    }

    /// <summary>
    /// Unknown maps get a null picture, and a null map gets an empty Latin title. ze_ is titled as
    /// a mode and de_ is stripped with the rest upper-cased. awp_ gets its own color, and an
    /// unknown prefix keeps the whole name upper-cased.
    /// </summary>
    [Theory]
    [InlineData(null, "نامشخص", "", "#3a2a24")]
    [InlineData("ze_castle", "زامبی · ze_castle", "ZOMBIE", "#4a2a5e")]
    [InlineData("de_cbble_v2", "de_cbble_v2", "CBBLE V2", "#4a2a5e")]
    [InlineData("awp_bridge", "awp_bridge", "BRIDGE", "#1f4d66")]
    [InlineData("xyz_foo", "xyz_foo", "XYZ FOO", "#4a2a5e")]
    public void Unknown_maps_are_titled_by_mode_or_prefix_without_art(string? map, string fa, string latin, string color) =>
        Assert.Equal(new MapInfo(fa, latin, color, null), Maps.Info(map));

    /// <summary>
    /// 0 and 101 fall outside the range and give null. 30 joins its suffix with a zero-width
    /// non-joiner.
    /// </summary>
    [Theory]
    [InlineData(0, null)]
    [InlineData(1, "اول")]
    [InlineData(13, "سیزدهم")]
    [InlineData(21, "بیست و یکم")]
    [InlineData(30, "سی\u200Cام")]
    [InlineData(35, "سی و پنجم")]
    [InlineData(100, "صدم")]
    [InlineData(101, null)]
    public void Persian_ordinals_from_1_to_100(long n, string? word) => Assert.Equal(word, Ordinals.Persian(n));

    /// <summary>
    /// Keys are numbered section then entry. 01.02 takes its question through QRef from 01.01's
    /// text, and section 04 has a title but no entries.
    /// </summary>
    private static readonly Dictionary<string, string> Help = new()
    {
        ["Help.01.Title"] = "Account",
        ["Help.01.01.Q"] = "How do I sign in?",
        ["Help.01.01.A"] = "Open the site.",
        ["Help.01.02.QRef"] = "Help.01.01.Q",
        ["Help.01.02.A"] = "Pair this PC.",
        ["Help.02.Title"] = "ثبت\u200Cنام",
        ["Help.02.01.Q"] = "q",
        ["Help.02.01.A"] = "a",
        ["Help.04.Title"] = "after a gap",
    };

    /// <summary>
    /// Every query word must be found, ignoring case, in the title, question or answer. "sign OPEN"
    /// skips 01.02, which shares the question but not "open". "account pair" reaches 01.02 through
    /// the title plus its answer.
    /// </summary>
    [Theory]
    [InlineData("", "01.01 01.02 02.01")]
    [InlineData("sign OPEN", "01.01")]
    [InlineData("account pair", "01.02")]
    [InlineData("ثبت نام", "02.01")]
    [InlineData("nowhere", "")]
    public void Help_is_built_from_numbered_keys_and_filtered_by_every_word(string query, string ids)
    {
        var sections = HelpContent.Build(k => Help.GetValueOrDefault(k));
        Assert.Equal("How do I sign in?", sections[0].Entries[1].Question);

        var shown = HelpContent.Filter(sections, query);

        Assert.Equal(ids, string.Join(" ", shown.SelectMany(s => s.Entries).Select(e => e.Id)));
    }

    /// <summary>
    /// A missing third part becomes 0, a fourth is dropped and whitespace is trimmed. Unreadable or
    /// null text gives null.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0")]
    [InlineData(" 1.2.3.4 ", "1.2.3")]
    [InlineData("x", null)]
    [InlineData(null, null)]
    public void Version_text_is_read_as_three_parts(string? text, string? version) =>
        Assert.Equal(version, AppVersion.Parse(text)?.ToString());

    [Theory]
    [InlineData("1.1.9", "1.2", true, true)]
    [InlineData("1.2.0", "1.2", false, false)]
    [InlineData("1.2.3", "1.2.3.9", false, false)]
    [InlineData("1.2.3", "x", false, false)]
    public void Versions_block_below_the_minimum_and_are_newer_only_when_greater(string current, string other, bool blocked, bool newer)
    {
        Assert.Equal(blocked, AppVersion.Blocked(Version.Parse(current), other));
        Assert.Equal(newer, AppVersion.Newer(Version.Parse(current), other));
    }

    /// <summary>
    /// Only relative paths with single slashes of either kind pass. Empty segments, a trailing
    /// slash, "." or ".." segments, rooted paths and blanks fail.
    /// </summary>
    [Theory]
    [InlineData("bin/app.dll", true)]
    [InlineData("bin\\app.dll", true)]
    [InlineData("bin//app.dll", false)]
    [InlineData("bin/", false)]
    [InlineData("bin/../app.dll", false)]
    [InlineData("./app.dll", false)]
    [InlineData("/etc/app.dll", false)]
    [InlineData(" ", false)]
    public void Update_paths_stay_inside_the_update_folder(string path, bool safe) =>
        Assert.Equal(safe, UpdateCheck.SafePath(path));

    [Fact]
    public void Steam_libraries_come_from_libraryfolders_vdf_and_CS2_is_found_in_the_first_that_has_it()
    {
        var steam = Directory.CreateDirectory(Path.Combine(Root, "Steam", "steamapps")).Parent!.FullName;
        var second = Path.Combine(Root, "Lib");
        var cs2 = Directory.CreateDirectory(Path.Combine(second, "steamapps", "common", "Counter-Strike Global Offensive")).FullName;
        // Entry 1 repeats entry 0's path in other letter case under the key PATH and adds nothing
        // new. Entry 0's library is kept though it does not exist here.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders"
            {
              "0" { "path"    "D:\\SteamLibrary"  "apps" { "730" "1" } }
              "1" { "PATH" "d:\\steamlibrary" }
              "2" { "path" "{{second}}" }
            }
            """);

        // Expected order: the Steam folder itself first, then the file's paths in order.
        var libraries = SteamLocator.Libraries(steam);

        Assert.Equal([steam, @"D:\SteamLibrary", second], libraries);
        // The first library has no CS2 folder, so the search moves on to the second. A trailing
        // separator is still accepted as a CS2 folder.
        Assert.Equal(cs2, SteamLocator.FindCs2(libraries));
        Assert.True(SteamLocator.IsCs2Folder(cs2 + Path.DirectorySeparatorChar));
        Assert.Null(SteamLocator.FindCs2([steam]));
        // A folder without libraryfolders.vdf lists only itself.
        Assert.Equal([Root], SteamLocator.Libraries(Root));
    }
}
