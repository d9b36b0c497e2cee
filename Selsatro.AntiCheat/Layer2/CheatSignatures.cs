/*
 * Matches a process's identity strings against a fixed list of named signatures plus a replaceable
 * run-time set, and looks up file hashes in a table that arrives with that set. Both the phrases
 * and every inspected string pass through Normalize, so a match is a whole run of space-bounded
 * letter and digit tokens rather than a raw substring. Each signature carries a field mask that
 * limits which strings it is tested against. SetExtra swaps the run-time phrases and hash table by
 * reference, and the Find methods read whatever is current without locking.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>
/// Bit flags, so a signature can allow any combination of fields; a field is tested only when its
/// bit is set in the signature's mask.
/// </summary>
[Flags]
public enum IdentityField
{
    None = 0,
    FileName = 1,
    OriginalFilename = 2,
    Description = 4,
    Product = 8,
    WindowText = 16,
    /// <summary>
    /// Identity covers the four file-identity strings but not window titles, so signatures given
    /// Identity never match on a title; All adds WindowText.
    /// </summary>
    Identity = FileName | OriginalFilename | Description | Product,
    All = Identity | WindowText,
}

public static class CheatSignatures
{
    /// <summary>
    /// Order matters: the matchers return the first signature here, then in the extra set, whose
    /// phrase matches, so when two entries could both match, the earlier name is reported.
    /// </summary>
    public static readonly IReadOnlyList<CheatSignature> All = new List<CheatSignature>
    {
        new("Cheat Engine", new[] { "cheat engine", "cheatengine" }),
        new("Process Hacker", new[] { "process hacker", "processhacker" }),
        new("System Informer", new[] { "system informer", "systeminformer" }),
        new("x64dbg", new[] { "x64dbg", "x32dbg", "x96dbg" }),
        new("OllyDbg", new[] { "ollydbg", "olly dbg" }),
        new("dnSpy", new[] { "dnspy" }),
        new("ReClass", new[] { "reclass" }),
        new("ArtMoney", new[] { "artmoney", "art money" }),
        new("Squalr", new[] { "squalr" }),
        new("PCILeech", new[] { "pcileech" }),
        new("MemProcFS", new[] { "memprocfs" }),
        new("ScyllaHide", new[] { "scyllahide", "scylla hide" }),
        new("TitanHide", new[] { "titanhide", "titan hide" }),
        new("HyperHide", new[] { "hyperhide", "hyper hide" }),
        new("Extreme Injector", new[] { "extreme injector", "extremeinjector" }),
        new("Xenos", new[] { "xenos" }),
        new("ExLoader", new[] { "exloader" }),
        new("GH Injector", new[] { "gh injector", "ghinjector" }),
        new("DLL Injector", new[] { "dll injector", "dllinjector" }),
        new("kdmapper", new[] { "kdmapper", "kd mapper" }),
        new("Kernel Driver Utility", new[] { "kernel driver utility", "kdu loader" }),
        new("VAC bypass", new[] { "vac bypass", "vacbypass", "vac bypasser" }),
        new("Winject", new[] { "winject" }),
        new("SharpMonoInjector", new[] { "sharpmonoinjector", "sharp mono injector" }),
        new("Manual map injector", new[] { "manual map injector", "manualmapinjector" }),
        new("Osiris", new[] { "osiris" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("AimStar", new[] { "aimstar", "aim star" }),
        new("Neverlose", new[] { "neverlose" }),
        new("Aimware", new[] { "aimware" }),
        new("Nixware", new[] { "nixware" }),
        new("Legendware", new[] { "legendware" }),
        new("Plaguecheat", new[] { "plaguecheat", "plague cheat" }),
        new("Spirthack", new[] { "spirthack" }),
        new("Memesense", new[] { "memesense" }),
        new("Interwebz", new[] { "interwebz" }),
        new("Ev0lve", new[] { "ev0lve" }),
        new("Skeet", new[] { "skeet" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Onetap", new[] { "onetap" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Fatality", new[] { "fatality" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Enigma", new[] { "enigma" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Gladiatorcheatz", new[] { "gladiatorcheatz", "gladiator cheatz" }),
        new("Rifk7", new[] { "rifk7", "rifk 7" }),
        new("Iniuria", new[] { "iniuria" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Fecurity", new[] { "fecurity" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("EZFrags", new[] { "ezfrags" }),
        new("Cheat loader", new[] { "cheat loader", "cheatloader", "hack loader", "hackloader" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("HWID spoofer", new[] { "hwid spoofer", "hwidspoofer", "hwid changer", "hwid spoof", "hardware id spoofer" }),
        new("UnknownCheats", new[] { "unknowncheats", "unknown cheats" }, IdentityField.Identity),
        new("Guided Hacking", new[] { "guidedhacking", "guided hacking" }, IdentityField.Identity),
        new("Elitepvpers", new[] { "elitepvpers" }, IdentityField.Identity),
        new("OwnedCore", new[] { "ownedcore" }, IdentityField.Identity),
        new("Aimbot", new[] { "aimbot", "aim bot" }),
        new("Wallhack", new[] { "wallhack", "wall hack" }),
        new("Triggerbot", new[] { "triggerbot", "trigger bot" }),
        new("BoneESP", new[] { "boneesp", "bone esp" }),
        new("ESP hack", new[] { "esp hack", "esphack", "radar hack", "radarhack" }, IdentityField.Identity),
        new("Silent aim", new[] { "silent aim", "silentaim" }, IdentityField.Identity),
        new("CS2 cheat", new[] { "cs2 cheat", "cs2 hack", "csgo cheat", "csgo hack" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Primordial", new[] { "primordial" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Undetek", new[] { "undetek" }),
        new("HackVsHack", new[] { "hackvshack" }, IdentityField.Identity),
        new("Millionware", new[] { "millionware" }),
        new("Rawetrip", new[] { "rawetrip" }),
        new("Ratpoison", new[] { "ratpoison" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Perception", new[] { "perception cx", "perceptioncx" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("AimTux", new[] { "aimtux" }),
        new("BlackBone", new[] { "blackbone" }),
        new("Skin changer", new[] { "skinchanger", "skin changer" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Recoil script", new[] { "norecoil", "no recoil", "recoil script" }, IdentityField.FileName | IdentityField.OriginalFilename),
        new("Spoofer", new[] { "spoofer" }, IdentityField.FileName | IdentityField.OriginalFilename),
    };

    private const IdentityField Own = IdentityField.FileName | IdentityField.OriginalFilename;

    // Preparation happens here, not in the matcher loop. The signature set is static per
    // build, so the per-scan cost is string checks against pre-built arrays, nothing more.
    private static (CheatSignature Signature, string[] Phrases)[] Prepare(IEnumerable<CheatSignature> list) =>
        list.Select(s => (s, s.Phrases.Select(p => Normalize(p).Trim()).ToArray())).ToArray();

    /// <summary>
    /// Phrases get the same normalization as inspected text, then lose their bounding spaces so the
    /// matchers can add them back; "x64dbg" becomes "x 64 dbg" and is searched as " x 64 dbg ". A
    /// phrase that normalizes to nothing is searched as two spaces, which Normalize never emits, so
    /// it never matches.
    /// </summary>
    private static readonly (CheatSignature Signature, string[] Phrases)[] Builtin = Prepare(All);
    /// <summary>
    /// Volatile so other threads see a newly assigned array; it is replaced, never changed in
    /// place, and stays empty until SetExtra runs.
    /// </summary>
    private static volatile (CheatSignature Signature, string[] Phrases)[] _extra = Array.Empty<(CheatSignature, string[])>();

    /// <summary>
    /// With no extra set this returns the built-in array itself and skips the Concat; otherwise
    /// built-in entries always come first.
    /// </summary>
    private static IEnumerable<(CheatSignature Signature, string[] Phrases)> Prepared =>
        _extra.Length == 0 ? Builtin : Builtin.Concat(_extra);

    // Prevalence-derived names, replaced wholesale on each fetch.
    public static void SetExtra(IReadOnlyList<CheatSignature> names)
    {
        // The previous extra set is dropped entirely; an empty list leaves only built-in phrases
        // and clears the hash table.
        _extra = Prepare(names);
        // Came with the same fetch as the phrases, so the hash table is swapped whole too --
        // a scan never sees new phrases paired with an old table.
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Hashes are stored lowercased and a null Sha256 counts as none; if two entries list the
        // same hash, the later entry's name wins.
        foreach (var d in names)
            foreach (var h in d.Sha256 ?? Array.Empty<string>())
                hashes[h.ToLowerInvariant()] = d.Name;
        // The dictionary is fully built before this assignment, so a reader sees either the old
        // table or the complete new one.
        _hashes = hashes;
    }

    /// <summary>
    /// Empty until the first SetExtra, so FindByHash returns null for every input before then.
    /// </summary>
    private static volatile IReadOnlyDictionary<string, string> _hashes = new Dictionary<string, string>();
    public static int HashCount => _hashes.Count;

    // File hash against the published corpus. Exact identity, unspoofable by renaming.
    public static string? FindByHash(string sha256Hex) =>
        _hashes.GetValueOrDefault(sha256Hex.ToLowerInvariant());

    public static int ExtraCount => _extra.Length;

    // Lowercase letters, associated digits, everything else a single space. Digits survive
    // exactly because version strings are part of the signal; once normalized, "reclass"
    // surrounded by spaces cannot appear inside "recclass2.dll" or "jetreclassform".
    public static string Normalize(string? text)
    {
        // Null, empty or whitespace-only input yields an empty string, which both matchers skip;
        // any other result starts with a space.
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new System.Text.StringBuilder(text.Length + 4).Append(' ');
        char lastClass = ' ';
        foreach (var c in text)
        {
            char cls = char.IsLetter(c) ? 'L' : char.IsDigit(c) ? 'D' : ' ';
            // Runs of non-alphanumeric characters collapse to one space, and no space follows
            // another, so the output never holds two spaces in a row.
            if (cls == ' ') { if (lastClass != ' ') sb.Append(' '); lastClass = cls; continue; }
            // A change between letter and digit also inserts a space: "ReClass2.dll" becomes "
            // reclass 2 dll ".
            if (lastClass != ' ' && lastClass != cls) sb.Append(' ');
            sb.Append(char.ToLowerInvariant(c));
            lastClass = cls;
        }
        // Closes the last token so every token is space-bounded; input of only punctuation, such
        // as "--", leaves just " ".
        if (lastClass != ' ') sb.Append(' ');
        return sb.ToString();
    }

    // Window titles are applied only when the host has already refused to vouch for the binary.
    public static string? FindInWindowText(IEnumerable<string> windowText)
    {
        // Titles form the outer loop, so the first title that matches any eligible signature
        // decides the result.
        foreach (var raw in windowText)
        {
            var text = Normalize(raw);
            if (text.Length == 0) continue;
            foreach (var (signature, phrases) in Prepared)
            {
                if ((signature.Fields & IdentityField.WindowText) == 0) continue;
                // Padding the phrase with spaces makes the match token-exact: " aimbot " is found
                // in " my aimbot tool " but not in " aimbots ".
                if (phrases.Any(p => text.Contains(" " + p + " ", StringComparison.Ordinal))) return signature.Name;
            }
        }
        return null;
    }

    public static string? Find(ProcessIdentity id)
    {
        var candidates = new List<(IdentityField Field, string Value)>
        {
            (IdentityField.FileName, Normalize(id.FileName)),
            (IdentityField.OriginalFilename, Normalize(id.OriginalFilename)),
            (IdentityField.Description, Normalize(id.Description)),
            (IdentityField.Product, Normalize(id.Product)),
        };
        // Window titles join the candidates only when the binary is not validly signed, so a
        // validly signed process is judged on its file identity alone.
        if (!id.ValidlySigned) candidates.AddRange(id.WindowText.Select(t => (IdentityField.WindowText, Normalize(t))));
        // Signatures form the outer loop, so list order, not field order, decides which name is
        // returned when several signatures match different fields.
        foreach (var (signature, phrases) in Prepared)
        {
            foreach (var (field, text) in candidates)
            {
                // A field is tested only when the signature's mask contains it; Osiris, for
                // example, is never tested against Description, Product or titles.
                if (text.Length == 0 || (signature.Fields & field) == 0) continue;
                if (phrases.Any(p => text.Contains(" " + p + " ", StringComparison.Ordinal))) return signature.Name;
            }
        }
        return null;
    }
}
