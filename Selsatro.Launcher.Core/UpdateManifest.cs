using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Selsatro.Launcher;

/// <summary>One file of the release, sha256 lowercase hex, size in bytes.</summary>
public sealed record UpdateFile(string Path, long Size, string Sha256);

/// <summary>The localised release notes.</summary>
public sealed record UpdateNotes(string? Fa, string? En);

/// <summary>
/// The launcher's own update manifest.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string MinVersion,
    string Channel,
    DateTimeOffset Published,
    UpdateNotes Notes,
    IReadOnlyList<UpdateFile> Files);
