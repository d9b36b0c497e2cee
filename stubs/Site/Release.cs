/*
 * The update channel: for each configured channel a manifest of the offered release, the files it
 * names, and the anti-cheat signature list, each signed with the private key from Settings.KeyFile
 * the way UpdateCheck.Verify checks it (ECDSA P-256 over SHA-256, IEEE P1363 r||s, base64 text).
 * Everything is built once at start, so the bytes served are the bytes signed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selsatro.Stubs.Site;

public sealed class Release
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    readonly ECDsa? _key;
    readonly Dictionary<string, (byte[] Json, byte[]? Sig)> _manifests = new(StringComparer.OrdinalIgnoreCase);

    public string Version { get; }
    /// <summary>The version as the launcher writes it in file addresses: three parts.</summary>
    public string Folder { get; }
    /// <summary>The release's files by their manifest path ("bin/app.dll").</summary>
    public IReadOnlyDictionary<string, byte[]> Files { get; }
    public (byte[] Json, byte[]? Sig) Signatures { get; }

    public Release(Settings s, ILogger log)
    {
        Version = s.LatestVersion;
        var v = System.Version.Parse(Version);
        Folder = $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        if (s.KeyFile is { Length: > 0 } file)
        {
            _key = ECDsa.Create();
            _key.ImportFromPem(File.ReadAllText(Expand(file)));
            if (_key.KeySize != 256) throw new InvalidOperationException($"{file}: not a P-256 key");
            var id = Convert.ToHexStringLower(SHA256.HashData(_key.ExportSubjectPublicKeyInfo()));
            log.LogInformation("update channel signed with {File}, key id {Id}", file, id);
        }
        else
        {
            log.LogWarning("no KeyFile set: manifest.sig and signatures.sig answer 404");
        }

        Files = s.ReleaseFolder is { Length: > 0 } dir
            ? Directory.EnumerateFiles(Expand(dir), "*", SearchOption.AllDirectories)
                .Where(f => new FileInfo(f).Length > 0)
                .ToDictionary(f => Path.GetRelativePath(Expand(dir), f).Replace('\\', '/'), File.ReadAllBytes)
            : new Dictionary<string, byte[]>
            {
                ["release.txt"] = Encoding.UTF8.GetBytes($"Selsatro launcher {Version}, a release of the site stand-in.\n"),
            };

        var published = DateTimeOffset.UtcNow;
        foreach (var channel in s.Channels)
        {
            _manifests[channel] = Signed(new
            {
                version = Version,
                minVersion = s.MinVersion,
                channel,
                published,
                notes = s.Notes,
                files = Files.Select(f => new
                {
                    path = f.Key,
                    size = (long)f.Value.Length,
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(f.Value)),
                }),
            });
        }
        Signatures = Signed(s.Signatures);
    }

    public (byte[] Json, byte[]? Sig)? Manifest(string channel) =>
        _manifests.TryGetValue(channel, out var m) ? m : null;

    (byte[], byte[]?) Signed(object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // SignData gives the IEEE P1363 form (r||s, 64 bytes) unless DER is asked for.
        var sig = _key?.SignData(bytes, HashAlgorithmName.SHA256);
        return (bytes, sig is null ? null : Encoding.ASCII.GetBytes(Convert.ToBase64String(sig)));
    }

    static string Expand(string path) =>
        path.StartsWith('~') ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..] : path;
}
