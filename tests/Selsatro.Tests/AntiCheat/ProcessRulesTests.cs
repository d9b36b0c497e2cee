/*
 * Drives the Layer2 rule helpers with fixed inputs and checks their verdicts. The rules cover
 * which processes may be closed and which signature states count as untrusted, and how driver,
 * module, overlay, handle, masquerade, publisher, game file and synthetic input checks decide. The
 * shared Windows, Own and Steam fixtures are passed to every helper that needs them, so all rules
 * see the same folders and own process ids.
 */
using Selsatro.AntiCheat.Layer2;
using static Selsatro.AntiCheat.Layer2.SignatureState;

namespace Selsatro.Tests.AntiCheat;

/// <summary>
/// Rules over processes, modules, drivers and windows. Paths use '/' or bare names, which
/// Path.GetFileName splits alike on Linux and Windows.
/// </summary>
public class ProcessRulesTests
{
    /// <summary>
    /// The Windows folder is written with forward slashes, yet the KillGuard cases show that
    /// matching ignores case and accepts backslashes.
    /// </summary>
    const string Windows = "C:/Windows";
    static readonly IReadOnlySet<int> Own = new HashSet<int> { 1000 };
    static readonly string[] Steam = ["D:/Steam"];

    /// <summary>
    /// Pid 4 is spared whatever its path, and 1000 is spared because it is in Own. A null path is
    /// spared, and paths under the Windows or Steam folders are spared even in other case or with
    /// backslashes. SteamLibrary-trap only starts with the Steam path and is not inside it, so it
    /// may be closed.
    /// </summary>
    [Theory]
    [InlineData(4, "E:/x.exe", false)]
    [InlineData(1000, "E:/x.exe", false)]
    [InlineData(2000, null, false)]
    [InlineData(2000, "c:/windows/System32/x.exe", false)]
    [InlineData(2000, @"D:\Steam\steam.exe", false)]
    [InlineData(2000, "D:/SteamLibrary-trap/x.exe", true)]
    [InlineData(2000, "E:/x.exe", true)]
    public void KillGuard_spares_system_own_windows_and_protected_processes(int pid, string? path, bool mayClose) =>
        Assert.Equal(mayClose, KillGuard.MayClose(pid, path, Own, Windows, Steam));

    /// <summary>
    /// Unverified means no verdict was reached and is not counted as untrusted; every failed state,
    /// Otherwise included, is.
    /// </summary>
    [Theory]
    [InlineData(Trusted, false)]
    [InlineData(Valid, false)]
    [InlineData(Unverified, false)]
    [InlineData(Unsigned, true)]
    [InlineData(Invalid, true)]
    [InlineData(ExpiredOrRevoked, true)]
    [InlineData(Otherwise, true)]
    public void NotTrusted_covers_every_failed_signature_but_not_a_missing_verdict(SignatureState state, bool notTrusted) =>
        Assert.Equal(notTrusted, state.NotTrusted());

    /// <summary>
    /// Matching uses the trimmed file name without case, so a full path with spaces still matches.
    /// An added extension such as .bak does not match, and null matches nothing.
    /// </summary>
    [Theory]
    [InlineData("GDRV.SYS", true, false)]
    [InlineData(" C:/drivers/rtcore64.sys ", true, false)]
    [InlineData("gdrv.sys.bak", false, false)]
    [InlineData("Interception.sys", false, true)]
    [InlineData(null, false, false)]
    public void DriverRules_match_file_names_ignoring_case(string? file, bool vulnerable, bool macro)
    {
        Assert.Equal(vulnerable, DriverRules.IsVulnerable(file));
        Assert.Equal(macro, DriverRules.IsMacroDriver(file));
    }

    /// <summary>
    /// Filter names are trimmed and compared whole without case, so " Mouse " matches but
    /// mousefilter, which only contains the word, does not. kbdclass alone does not match.
    /// </summary>
    [Theory]
    [InlineData(new[] { "kbdclass", " Mouse " }, true)]
    [InlineData(new[] { "mousefilter" }, false)]
    [InlineData(null, false)]
    public void DriverRules_see_a_macro_filter_by_its_whole_name(string[]? filters, bool expected) =>
        Assert.Equal(expected, DriverRules.HasMacroFilter(filters));

    /// <summary>
    /// The trusted list is built from the Windows folder, Program Files and Steam, and the null and
    /// empty entries must not make every path trusted. System32 is trusted but Windows/Temp is not,
    /// so the Windows folder is not trusted as a whole. A module is flagged only when it lies
    /// outside trusted folders and its signature state is not trusted.
    /// </summary>
    [Theory]
    [InlineData("C:/Program Files/App/a.dll", Unsigned, false)]
    [InlineData("D:/Steam/bin/a.dll", Invalid, false)]
    [InlineData("C:/Windows/System32/a.dll", Unsigned, false)]
    [InlineData("C:/Windows/Temp/a.dll", Unsigned, true)]        // writable, so not trusted
    [InlineData("E:/stuff/a.dll", Unsigned, true)]
    [InlineData("E:/stuff/a.dll", Valid, false)]
    [InlineData("E:/stuff/a.dll", Unverified, false)]
    public void ModuleRules_flag_unsigned_modules_outside_trusted_folders(string path, SignatureState signer, bool expected)
    {
        var trusted = ModuleRules.TrustedDirs(Windows, ["C:/Program Files", null!, ""], Steam);

        Assert.Equal(expected, ModuleRules.Suspicious(path, trusted, signer));
    }

    /// <summary>
    /// Unsigned modules under a game folder are flagged unless the name is a known one such as the
    /// docking library. A trusted signature or a path outside the folder is not flagged by this
    /// check.
    /// </summary>
    [Theory]
    [InlineData("G:/cs2/bin/evil.dll", Unsigned, true)]
    [InlineData("G:/cs2/bin/QtAdvancedDocking-qt5.dll", Unsigned, false)]
    [InlineData("G:/cs2/bin/evil.dll", Trusted, false)]
    [InlineData("E:/evil.dll", Unsigned, false)]
    public void ModuleRules_flag_unsigned_modules_in_a_game_folder_except_known_ones(string path, SignatureState signer, bool expected) =>
        Assert.Equal(expected, ModuleRules.SuspiciousInGameFolder(path, ["G:/cs2"], signer));

    /// <summary>
    /// Checks a bare file name against cheat names, with case ignored; an empty name matches
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("BlackBone64.dll", true)]
    [InlineData("ratpoison.dll", true)]
    [InlineData("render.dll", false)]
    [InlineData("", false)]
    public void ModuleRules_CarriesCheatName(string file, bool expected) =>
        Assert.Equal(expected, ModuleRules.CarriesCheatName(file));

    /// <summary>
    /// The overlay box spans the game's whole 100-unit width and only its height varies, so the
    /// covered share is height out of 100: 60 counts, 59 does not. The 0x08 topmost bit alone is
    /// not enough, the 0x20 and 0x80000 pair without it is not flagged even at full cover, and a
    /// trusted owner clears any case.
    /// </summary>
    [Theory]
    [InlineData(0x08, 100, Unsigned, false)]                 // topmost alone
    [InlineData(0x08 | 0x20, 100, Unsigned, true)]
    [InlineData(0x08 | 0x80000, 60, Unsigned, true)]         // 60% of the game covered
    [InlineData(0x08 | 0x80000, 59, Unsigned, false)]
    [InlineData(0x08 | 0x20, 100, Trusted, false)]
    [InlineData(0x20 | 0x80000, 100, Unsigned, false)]
    public void OverlayRules_need_style_cover_and_an_untrusted_owner(long style, int height, SignatureState owner, bool expected) =>
        Assert.Equal(expected, OverlayRules.Suspicious(style, new Box(-5, 0, 105, height), new Box(0, 0, 100, 100), owner));

    [Fact]
    public void OverlayRules_an_empty_game_box_is_never_covered() =>
        Assert.False(OverlayRules.Covers(new Box(0, 0, 100, 100), new Box(10, 10, 5, 50)));

    /// <summary>
    /// Both the name and the place must match: explorer.exe outside Windows and notepad.exe inside
    /// it are not UI hosts.
    /// </summary>
    [Theory]
    [InlineData("C:/Windows/explorer.exe", true)]
    [InlineData("C:/Program Files/WindowsApps/Microsoft.Xbox/GameBar.exe", true)]
    [InlineData("E:/x/explorer.exe", false)]
    [InlineData("C:/Windows/notepad.exe", false)]
    [InlineData(null, false)]
    public void OverlayRules_IsSystemUiHost_needs_name_and_place(string? path, bool expected) =>
        Assert.Equal(expected, OverlayRules.IsSystemUiHost(path, Windows, "C:/Program Files/WindowsApps"));

    /// <summary>
    /// A holder is trusted by a system pid like 4, an Own pid, a core name inside Windows, or a
    /// signature that is not a failure. A null path with Unverified is therefore trusted, while
    /// Unsigned is not. csrss.exe outside Windows is untrusted, and so is steam.exe outside the
    /// Steam folders with a failed signature.
    /// </summary>
    [Theory]
    [InlineData(4, "E:/x.exe", Unsigned, true)]
    [InlineData(1000, "E:/x.exe", Unsigned, true)]
    [InlineData(2000, null, Unverified, true)]
    [InlineData(2000, null, Unsigned, false)]
    [InlineData(2000, "C:/Windows/System32/csrss.exe", Unsigned, true)]
    [InlineData(2000, "E:/csrss.exe", Unsigned, false)]
    [InlineData(2000, "E:/steam.exe", Otherwise, false)]
    [InlineData(2000, "E:/app.exe", Valid, true)]
    public void HandleRules_trust_by_pid_system_place_steam_or_signature(int pid, string? path, SignatureState signer, bool trusted)
    {
        var holder = new Holder(pid, path, signer);

        Assert.Equal(trusted, HandleRules.IsTrusted(holder, Own, Windows, Steam));
        Assert.Equal(!trusted, HandleRules.Suspicious(HandleRules.ProcessVmRead, holder, Own, Windows, Steam));
        // Suspicious is the inverse of IsTrusted only for ProcessVmRead; the 0x0400 mask is never
        // flagged, whatever the holder.
        Assert.False(HandleRules.Suspicious(0x0400, holder, Own, Windows, Steam));
    }

    /// <summary>
    /// Names compare without case, so SvcHost.EXE outside Windows with no trusted signature is
    /// flagged; a blank path is not.
    /// </summary>
    [Theory]
    [InlineData("E:/Tools/SvcHost.EXE", Unsigned, true)]
    [InlineData("C:/Windows/System32/svchost.exe", Unsigned, false)]
    [InlineData("E:/Tools/svchost.exe", Trusted, false)]
    [InlineData("E:/Tools/notepad.exe", Unsigned, false)]
    [InlineData(" ", Unsigned, false)]
    public void MasqueradeRules_a_core_name_outside_windows_without_trust(string path, SignatureState signer, bool expected) =>
        Assert.Equal(expected, MasqueradeRules.Suspicious(path, Windows, signer));

    /// <summary>
    /// Only an O or CN field whose whole value is a listed publisher counts, with case and leading
    /// spaces ignored and quoted values containing commas handled. A prefixed name or an OU field
    /// does not match.
    /// </summary>
    [Theory]
    [InlineData("CN=NVIDIA Corporation, O=NVIDIA Corporation, L=Santa Clara", true)]
    [InlineData("CN=\"Micro-Star International Co., Ltd\", C=TW", true)]
    [InlineData(" o=valve corp", true)]
    [InlineData("CN=Not Valve Corporation", false)]
    [InlineData("OU=Valve Corporation", false)]
    [InlineData("", false)]
    public void TrustedPublishers_match_a_whole_O_or_CN_field(string subject, bool expected) =>
        Assert.Equal(expected, TrustedPublishers.IsTrusted(subject));

    /// <summary>
    /// readme.dll is flagged for an Invalid signature but not for being unsigned, and a core name
    /// is flagged when unsigned regardless of case. An Otherwise state is excused only when the
    /// IsValve result is true, and Trusted is never flagged here.
    /// </summary>
    [Theory]
    [InlineData("readme.dll", Invalid, true, true)]
    [InlineData("readme.dll", Unsigned, false, false)]
    [InlineData("Client.DLL", Unsigned, false, true)]
    [InlineData("client.dll", Otherwise, true, false)]
    [InlineData("client.dll", Otherwise, false, true)]
    [InlineData("client.dll", Trusted, false, false)]
    public void GameFileRules_Tampered(string file, SignatureState state, bool valve, bool expected) =>
        Assert.Equal(expected, GameFileRules.Tampered(file, state, valve));

    [Theory]
    [InlineData("CN=Valve Corp., O=Valve Corp., L=Bellevue", true)]
    [InlineData("CN=Evil, O=Valve-ish", false)]
    [InlineData(null, false)]
    public void GameFileRules_IsValve(string? subject, bool expected) =>
        Assert.Equal(expected, GameFileRules.IsValve(subject));

    /// <summary>
    /// Either count can trigger on its own, 10 mouse or 12 key events, but only while the game is
    /// in front. 9 and 11 fall short, and 50 of each does not count with the game behind.
    /// </summary>
    [Theory]
    [InlineData(10, 0, true, true)]
    [InlineData(0, 12, true, true)]
    [InlineData(9, 11, true, false)]
    [InlineData(50, 50, false, false)]
    public void SyntheticInputRules_need_volume_while_the_game_is_in_front(int mouse, int keys, bool front, bool expected) =>
        Assert.Equal(expected, SyntheticInputRules.Suspicious(mouse, keys, front));
}
