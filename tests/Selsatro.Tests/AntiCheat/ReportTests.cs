/*
 * Checks how AntiCheatReport.From builds a report from a Verdict and how Clean bounds a raw
 * report. The report carries the state's wire name, the filtered reasons, the version cut to three
 * parts and the hardware digest. It also covers Versions.Clean and the Hwid digest helpers that
 * From and Clean depend on.
 */
using Selsatro.AntiCheat;

namespace Selsatro.Tests.AntiCheat;

public class ReportTests
{
    static readonly DateTimeOffset At = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// 64 uppercase hex digits, so it passes LooksLikeDigest and shows that From lowercases it.
    /// </summary>
    const string Digest = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";

    [Fact]
    public void From_sends_only_known_client_reasons_a_three_part_version_and_a_digest()
    {
        // made_up and hwid_banned must be dropped, the repeated cheat_tool_open is sent once, and
        // hvci_off from Advice does not appear in Reasons.
        var verdict = new Verdict(VerdictState.Blocked,
            ["cheat_tool_open", "hwid_banned", "made_up", "cheat_tool_open", "outdated"], At) { Advice = ["hvci_off"] };

        var report = AntiCheatReport.From(verdict, "1.4", Digest);

        Assert.Equal("blocked", report.State);
        Assert.Equal(new[] { "cheat_tool_open", "outdated" }, report.Reasons);
        Assert.Equal("1.4.0", report.Version);
        Assert.Equal(Digest.ToLowerInvariant(), report.Hwid);
        Assert.True(report.IsClean());
    }

    [Fact]
    public void Clean_replaces_an_unknown_state_drops_a_non_digest_and_caps_the_reasons()
    {
        // Every Always reason appears twice, so Clean has to remove duplicates, drop hwid_banned
        // and then cap the list at MaxReasons.
        var reasons = Enumerable.Repeat(Policy.Always, 2).SelectMany(r => r).ToList();
        var raw = new AntiCheatReport("hacked", reasons, "2.0.1", "not-a-digest");

        var clean = raw.Clean();

        Assert.False(raw.IsClean());
        Assert.Equal("error", clean.State);
        Assert.Equal(Policy.Always.Where(r => r != "hwid_banned").Take(AntiCheatReport.MaxReasons), clean.Reasons);
        Assert.Null(clean.Hwid);
    }

    [Theory]
    [InlineData(VerdictState.Checking, "starting")]
    [InlineData(VerdictState.Clean, "ready")]
    [InlineData(VerdictState.Untrusted, "error")]
    public void The_verdict_state_goes_out_as_its_wire_name(VerdictState state, string wire) =>
        Assert.Equal(wire, AntiCheatReport.From(new Verdict(state, [], At), "1.0.0", null).State);

    /// <summary>
    /// A two-part version gets a trailing .0 and a longer one is cut to three parts. One part, a
    /// prefix or null all fall back to 0.0.0.
    /// </summary>
    [Theory]
    [InlineData(" 2.3.4.5 ", "2.3.4")]
    [InlineData("1.2", "1.2.0")]
    [InlineData("7", "0.0.0")]
    [InlineData("v1.2", "0.0.0")]
    [InlineData(null, "0.0.0")]
    public void Versions_are_cut_to_three_parts(string? version, string expected) =>
        Assert.Equal(expected, Versions.Clean(version));

    /// <summary>
    /// Placeholder strings, blanks and nulls are skipped and the rest trimmed; with nothing usable
    /// left the digest is null. The reversed pair shows that the digest depends on part order.
    /// </summary>
    [Theory]
    [InlineData(new[] { "BASEBOARD1", "To be filled by O.E.M.", null, "  guid-1  " }, new[] { "BASEBOARD1", "guid-1" })]
    [InlineData(new[] { "", "Default string", null }, null)]
    public void Hwid_digests_the_usable_parts_in_order(string?[] parts, string[]? usable)
    {
        var digest = Hwid.Digest(parts);

        Assert.Equal(usable is null ? null : Hwid.Digest(usable), digest);
        Assert.Equal(usable is not null, Hwid.LooksLikeDigest(digest));
        if (usable is not null) Assert.Equal(digest!.ToLowerInvariant(), digest);
        if (usable is { Length: 2 }) Assert.NotEqual(digest, Hwid.Digest(usable.Reverse()));
    }

    [Theory]
    [InlineData(Digest, true)]
    [InlineData(Digest + "0", false)]
    [InlineData("g" + "bcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789", false)]
    [InlineData(null, false)]
    public void LooksLikeDigest_wants_64_hex_digits(string? text, bool expected) =>
        Assert.Equal(expected, Hwid.LooksLikeDigest(text));
}
