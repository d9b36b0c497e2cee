/*
 * The stand-in's settings, bound from appsettings.json and the command line (for example
 * --MinVersion 0.2.0 --KeyFile ~/site-key.pem --BannedHwids:0=<64 hex>). Nothing here has a
 * default collection, so the lists are exactly what the configuration names.
 */
namespace Selsatro.Stubs.Site;

public sealed class Settings
{
    /// <summary>The heartbeat's minVersion and the manifest's minVersion.</summary>
    public string MinVersion { get; set; } = "0.1.0";
    /// <summary>The heartbeat's latestVersion and the version the update channel offers.</summary>
    public string LatestVersion { get; set; } = "0.1.0";
    public int AccessMinutes { get; set; } = 15;
    public int LinkMinutes { get; set; } = 10;
    public int PollSeconds { get; set; } = 2;
    /// <summary>A heartbeat older than this reads as "off".</summary>
    public int PresenceSeconds { get; set; } = 90;
    public int MvpSeconds { get; set; } = 20;
    public int ChurnSeconds { get; set; } = 30;
    public List<string> BannedHwids { get; set; } = [];
    /// <summary>PEM file of the ECDSA P-256 private key that signs the update channel.</summary>
    public string? KeyFile { get; set; }
    /// <summary>A folder whose files make up the offered release; without it one text file stands in.</summary>
    public string? ReleaseFolder { get; set; }
    public List<string> Channels { get; set; } = [];
    public Dictionary<string, string> Notes { get; set; } = [];
    public List<ServerSeed> Servers { get; set; } = [];
    public List<ArticleSeed> Articles { get; set; } = [];
    public SignatureList Signatures { get; set; } = new();
}

public sealed class ServerSeed
{
    public string Name { get; set; } = "";
    /// <summary>Public, Mix, Awp, Fun or Duel: the launcher's ServerKind names.</summary>
    public string Type { get; set; } = "Public";
    public string Map { get; set; } = "de_dust2";
    public int Port { get; set; }
    public int MaxPlayers { get; set; } = 10;
    public int Players { get; set; }
    public bool Online { get; set; } = true;
    public bool Maintenance { get; set; }
}

public sealed class ArticleSeed
{
    public string Slug { get; set; } = "";
    public string Kind { get; set; } = "News";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string? TitleEn { get; set; }
    public string? SummaryEn { get; set; }
    /// <summary>Published this many hours before the stand-in started.</summary>
    public double HoursAgo { get; set; }
}

/// <summary>The anti-cheat name list, in the shape SignatureFeed.Parse reads.</summary>
public sealed class SignatureList
{
    public int Version { get; set; }
    public List<SignatureEntry> Names { get; set; } = [];
}

public sealed class SignatureEntry
{
    public string Name { get; set; } = "";
    public List<string>? Phrases { get; set; }
    public string? Where { get; set; }
    public List<string>? Sha256 { get; set; }
}
