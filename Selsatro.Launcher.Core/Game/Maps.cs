/*
 * Chooses the art key, display titles, colour and picture for a server's map. ArtKey maps a
 * server's kind, name and map to a key, and every fixed key it returns is also a key in Known.
 * Info looks a map up in Known, then in the Modes prefix table, and otherwise builds a Latin title
 * by stripping a common prefix. Maps not found in Known always get a null picture.
 */
using System.Text.RegularExpressions;

namespace Selsatro.Launcher.Game;

/// <summary>
/// Picture is an art key, or null when there is no art; Color is a hex colour string.
/// </summary>
public sealed record MapInfo(string Fa, string Latin, string Color, string? Picture);

/// The map catalogue — the names, looks and art lineup for known maps,
/// plus the prefix rules that title anything new.
public static partial class Maps
{
    /// Which art a server's tile wears. The custom modes ride stock maps,
    /// so name + map together pick the art; anything else uses the map's
    /// own key.
    public static string ArtKey(Api.ServerKind type, string name, string map)
    {
        // Duel servers always share one art key whatever their map. Kinds other than Fun and Duel
        // return their map unchanged, even when it is null.
        if (type == Api.ServerKind.Duel) return "duel_1v1";
        if (type != Api.ServerKind.Fun) return map;

        // Fun servers are tested against the name patterns in a fixed order, so a name matching
        // two of them takes the first: "Surf Deathmatch" gets fun_deathmatch. The surf and aim
        // rules also accept a matching map prefix when the name does not match.
        var n = name ?? "";
        // Example: the name "Prop Hunt #2" on de_nuke gives prophunt_nuke, and the same name on
        // any map not listed below gives prophunt_mirage.
        if (PropHunt().IsMatch(n))
            return (map ?? "") switch
            {
                "de_inferno" => "prophunt_inferno",
                "cs_office" => "prophunt_office",
                "de_nuke" => "prophunt_nuke",
                "de_dust2" => "prophunt_dust2",
                _ => "prophunt_mirage",
            };
        if (Deathmatch().IsMatch(n)) return "fun_deathmatch";
        if (Parkour().IsMatch(n) || (map ?? "").StartsWith("surf_",
                StringComparison.OrdinalIgnoreCase)) return "surf_how2surf";
        if (Practice().IsMatch(n) || (map ?? "").StartsWith("aim_",
                StringComparison.OrdinalIgnoreCase)) return "aim_botz";
        // A Fun server that matches no rule falls back to its map as the key.
        return map;
    }

    /// <summary>
    /// Case-insensitive. Whitespace and an optional hyphen may sit between the words, and in the
    /// second alternative also an optional zero-width non-joiner, so "prop-hunt" and "PropHunt"
    /// both match.
    /// </summary>
    [GeneratedRegex(@"prop\s*-?hunt|پراپ\s*\u200C?هانت", RegexOptions.IgnoreCase)]
    private static partial Regex PropHunt();
    [GeneratedRegex(@"death\s*-?match|دث\s*\u200C?مچ", RegexOptions.IgnoreCase)]
    private static partial Regex Deathmatch();
    /// <summary>
    /// These patterns are unanchored, so they match anywhere in the name; for example, "Bhop
    /// Heaven" matches.
    /// </summary>
    [GeneratedRegex(@"parkour|surf|bhop|پارکور|سرف|بانی", RegexOptions.IgnoreCase)]
    private static partial Regex Parkour();
    [GeneratedRegex(@"practice|aim|تمرین", RegexOptions.IgnoreCase)]
    private static partial Regex Practice();

    /// <summary>
    /// Uses the default case-sensitive comparer, so only an exact key hits. In every entry with
    /// art, Picture equals the key.
    /// </summary>
    private static readonly Dictionary<string, MapInfo> Known = new()
    {
        ["de_dust2"] = new("داست ۲", "DUST II", "#9a6a33", "de_dust2"),
        ["de_mirage"] = new("میراژ", "MIRAGE", "#8a5a2e", "de_mirage"),
        ["de_inferno"] = new("اینفرنو", "INFERNO", "#7e2a20", "de_inferno"),
        ["de_nuke"] = new("نیوک", "NUKE", "#3d4a55", "de_nuke"),
        ["de_ancient"] = new("انشنت", "ANCIENT", "#2f5a42", "de_ancient"),
        ["de_anubis"] = new("انوبیس", "ANUBIS", "#8c6a2a", "de_anubis"),
        ["de_overpass"] = new("اورپس", "OVERPASS", "#3e5b3a", "de_overpass"),
        ["de_vertigo"] = new("ورتیگو", "VERTIGO", "#4a5a6e", "de_vertigo"),
        ["de_train"] = new("ترین", "TRAIN", "#5a4a3a", "de_train"),
        ["de_cache"] = new("کش", "CACHE", "#5e5a3a", "de_cache"),
        ["cs_office"] = new("آفیس", "OFFICE", "#4a4a55", "cs_office"),
        ["awp_lego_2"] = new("لگو ۲", "LEGO 2", "#b8452e", "awp_lego_2"),
        ["awp_india"] = new("هند", "INDIA", "#a8693a", "awp_india"),
        ["awp_lego_cs2"] = new("لگو CS2", "LEGO CS2", "#5b5f73", "awp_lego_cs2"),
        ["awp_lego_2019_vl"] = new("لگو ۲۰۱۹", "LEGO 2019", "#623e2a", "awp_lego_2019_vl"),
        ["awp_lego_2011"] = new("لگو ۲۰۱۱", "LEGO 2011", "#414860", "awp_lego_2011"),
        ["awp_lego_2_ultimate"] = new("لگو ۲ اولتیمیت", "LEGO 2 ULTIMATE", "#5d696b", "awp_lego_2_ultimate"),
        ["awp_lego_8"] = new("لگو ۸", "LEGO 8", "#65594b", "awp_lego_8"),
        ["duel_1v1"] = new("آرنا ۱ در برابر ۱", "1V1", "#4a4f9a", "duel_1v1"),
        ["fun_deathmatch"] = new("دث\u200Cمچ", "DEATHMATCH", "#9a4a24", "fun_deathmatch"),
        ["prophunt_mirage"] = new("قایم\u200Cموشک · میراژ", "PROP HUNT", "#80756e", "prophunt_mirage"),
        ["prophunt_inferno"] = new("قایم\u200Cموشک · اینفرنو", "PROP HUNT", "#7d6a64", "prophunt_inferno"),
        ["prophunt_office"] = new("قایم\u200Cموشک · آفیس", "PROP HUNT", "#62625f", "prophunt_office"),
        ["prophunt_nuke"] = new("قایم\u200Cموشک · نیوک", "PROP HUNT", "#848991", "prophunt_nuke"),
        ["prophunt_dust2"] = new("قایم\u200Cموشک · داست", "PROP HUNT", "#9a8d80", "prophunt_dust2"),
        ["surf_how2surf"] = new("سرف", "SURF", "#5d7a8c", "surf_how2surf"),
        ["aim_botz"] = new("تمرین ایم", "AIM", "#5b6b4a", "aim_botz"),
        // No-art fallbacks (picture null).
        ["am_map"] = new("آرنا ۱", "ARENA", "#2b4a7a", null),
        ["am_map2"] = new("آرنا ۲", "ARENA 2", "#3a3f7a", null),
    };

    /// <summary>
    /// Checked in order, before the generic prefix rule; the first pattern that matches the start
    /// of the map wins. The resulting title keeps the raw map name after a " · " separator.
    /// </summary>
    private static readonly (Regex p, string fa, string latin)[] Modes =
    [
        (new Regex(@"^ph_", RegexOptions.IgnoreCase), "قایم\u200Cموشک", "PROP HUNT"),
        (new Regex(@"^z[em]_", RegexOptions.IgnoreCase), "زامبی", "ZOMBIE"),
        (new Regex(@"^jb_", RegexOptions.IgnoreCase), "جیل\u200Cبریک", "JAILBREAK"),
        (new Regex(@"^dr_|^deathrun_", RegexOptions.IgnoreCase), "دث\u200Cران", "DEATHRUN"),
        (new Regex(@"^surf_", RegexOptions.IgnoreCase), "سرف", "SURF"),
        (new Regex(@"^bhop_", RegexOptions.IgnoreCase), "بانی\u200Cهاپ", "BHOP"),
        (new Regex(@"^gg_", RegexOptions.IgnoreCase), "گان\u200Cگیم", "GUN GAME"),
    ];

    [GeneratedRegex(@"^(de|cs|awp|aim|fy|ph|zm|jb|dr|surf|bhop)_",
        RegexOptions.IgnoreCase)]
    private static partial Regex Prefix();

    public static MapInfo Info(string? map)
    {
        // A null or empty map gets a placeholder title, an empty Latin title and no picture.
        if (string.IsNullOrEmpty(map)) return new("نامشخص", "", "#3a2a24", null);
        if (Known.TryGetValue(map, out var k)) return k;
        // Example: "ze_castle" matches the ZOMBIE row, so its Latin title is ZOMBIE and the first
        // title is that row's word, then " · ", then "ze_castle".
        foreach (var (p, fa, latin) in Modes)
            if (p.IsMatch(map))
                return new(fa + " · " + map, latin, "#4a2a5e", null);
        // Only a leading prefix is stripped. "de_cbble_v2" becomes "CBBLE V2" with colour #4a2a5e,
        // "awp_bridge" becomes "BRIDGE" with #1f4d66, and "xyz_foo" keeps its prefix as "XYZ FOO".
        var title = Prefix().Replace(map, "").Replace('_', ' ').ToUpperInvariant();
        return new(map, title, map.StartsWith("awp_",
            StringComparison.OrdinalIgnoreCase) ? "#1f4d66" : "#4a2a5e", null);
    }
}
