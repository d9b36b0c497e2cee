/*
 * Covers SignatureFeed.Parse, which accepts a UTF-8 JSON feed only when its envelope and every
 * entry are valid. It also covers CheatSignatures, which matches process identities and hashes
 * against built-in signatures plus whatever SetExtra installed. Extra signatures are shared static
 * state, so the test that installs them clears them in a finally block.
 */
using System.Text;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.Tests.AntiCheat;

public class SignatureTests
{
    const string Hash = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";
    /// <summary>
    /// A valid entry mixed into each rejection case, so the other entry or the envelope is the only
    /// possible cause.
    /// </summary>
    const string Good = """{"name":"Other","phrases":["qwertyuiop"]}""";

    static (int Version, IReadOnlyList<CheatSignature> Names)? Parse(string json) =>
        SignatureFeed.Parse(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void A_parsed_feed_extends_the_built_in_names_and_hashes()
    {
        // The capitalised Version key is still read. Setting where to files limits matching to the
        // two file-name fields, and an entry without where gets all fields and no hashes.
        var feed = Parse($$"""
            {"Version":7,"names":[{"name":"Zorb","phrases":["zorbulator pro"],"where":"files","sha256":["{{Hash}}"]},{{Good}}]}
            """)!.Value;
        Assert.Equal(7, feed.Version);
        Assert.Equal(IdentityField.FileName | IdentityField.OriginalFilename, feed.Names[0].Fields);
        Assert.Equal(IdentityField.All, feed.Names[1].Fields);
        Assert.Null(feed.Names[1].Sha256);

        // SetExtra changes matching for every caller, hence the finally that resets it so later
        // tests see only the built-ins.
        CheatSignatures.SetExtra(feed.Names);
        try
        {
            // Hyphen and capitals still match the phrase "zorbulator pro", but the same words in
            // the description do not, because the entry is limited to file names. Built-in names
            // keep matching alongside the extras.
            Assert.Equal("Zorb", CheatSignatures.Find(Id("Zorbulator-Pro.exe")));
            Assert.Null(CheatSignatures.Find(Id("x.exe", description: "Zorbulator Pro")));
            Assert.Equal("Cheat Engine", CheatSignatures.Find(Id("cheatengine-x86_64.exe")));
            Assert.Equal("Zorb", CheatSignatures.FindByHash(Hash));
        }
        finally
        {
            CheatSignatures.SetExtra([]);
        }
        // Once the extras are cleared, neither the phrase nor the hash matches any more.
        Assert.Null(CheatSignatures.Find(Id("Zorbulator-Pro.exe")));
        Assert.Null(CheatSignatures.FindByHash(Hash));
    }

    /// <summary>
    /// Each line must reject the whole feed: version 0, an empty names list, a phrase too short, an
    /// unknown where value, an empty name, no phrases, a malformed hash, nine phrases in one entry,
    /// truncated JSON and empty input.
    /// </summary>
    [Theory]
    [InlineData("""{"version":0,"names":[GOOD]}""")]
    [InlineData("""{"version":1,"names":[]}""")]
    [InlineData("""{"version":1,"names":[GOOD,{"name":"A","phrases":["a b c d"]}]}""")]          // phrase too short
    [InlineData("""{"version":1,"names":[GOOD,{"name":"A","phrases":["abcdef"],"where":"ALL"}]}""")] // unknown where
    [InlineData("""{"version":1,"names":[GOOD,{"name":"","phrases":["abcdef"]}]}""")]
    [InlineData("""{"version":1,"names":[GOOD,{"name":"A","phrases":[]}]}""")]                   // nothing to match
    [InlineData("""{"version":1,"names":[GOOD,{"name":"A","sha256":["abc"]}]}""")]               // not a hash
    [InlineData("""{"version":1,"names":[GOOD,{"name":"A","phrases":["a1234","b1234","c1234","d1234","e1234","f1234","g1234","h1234","i1234"]}]}""")]
    [InlineData("""{"version":1,"names":[GOOD""")]
    [InlineData("")]
    public void One_bad_entry_or_envelope_rejects_the_whole_feed(string json) =>
        Assert.Null(Parse(json.Replace("GOOD", Good)));

    [Fact]
    public void A_feed_over_the_size_bound_is_rejected() =>
        Assert.Null(SignatureFeed.Parse(new byte[SignatureFeed.MaxFileBytes + 1]));

    /// <summary>
    /// Builds an identity from a file name, an optional description and at most one window title;
    /// signed defaults to true because titles are consulted only for unsigned binaries.
    /// </summary>
    static ProcessIdentity Id(string file, string? description = null, string? title = null, bool signed = true) =>
        new(file, null, description, null, title is null ? [] : [title], signed);

    /// <summary>
    /// Phrases match whole tokens in the fields each signature allows, so aimtuxes does not match
    /// aimtux, and a description does not match a signature limited to file names.
    /// </summary>
    [Theory]
    [InlineData("aimtux.exe", null, null, true, "AimTux")]
    [InlineData("aimtuxes.exe", null, null, true, null)]           // whole tokens only
    [InlineData("x.exe", "Cheat Engine 7.5", null, true, "Cheat Engine")]
    [InlineData("x.exe", "ratpoison", null, true, null)]           // Ratpoison matches file names only
    [InlineData("x.exe", null, "Cheat Engine 7.5", false, "Cheat Engine")]
    [InlineData("x.exe", null, "Cheat Engine 7.5", true, null)]    // titles only for unsigned binaries
    [InlineData("x.exe", null, "HackVsHack", false, null)]         // an Identity signature ignores titles
    public void Find_matches_phrases_in_the_fields_each_signature_allows(
        string file, string? description, string? title, bool signed, string? expected) =>
        Assert.Equal(expected, CheatSignatures.Find(Id(file, description, title, signed)));

    /// <summary>
    /// HackVsHack is passed over because its signature ignores titles, and cheat-engine normalises
    /// to the built-in phrase.
    /// </summary>
    [Fact]
    public void FindInWindowText_takes_the_first_matching_title() =>
        Assert.Equal("Cheat Engine", CheatSignatures.FindInWindowText(["Notepad", "HackVsHack", "cheat-engine"]));

    /// <summary>
    /// Letters and digits are split into separate tokens and any other run becomes one space, with
    /// a space at each end so phrases can match whole tokens. "--" gives a single space, while a
    /// lone space gives the empty string.
    /// </summary>
    [Theory]
    [InlineData("ReClass2.dll", " reclass 2 dll ")]
    [InlineData("x64dbg", " x 64 dbg ")]
    [InlineData("--", " ")]
    [InlineData(" ", "")]
    public void Normalize_splits_letters_from_digits_and_collapses_the_rest(string text, string expected) =>
        Assert.Equal(expected, CheatSignatures.Normalize(text));
}
