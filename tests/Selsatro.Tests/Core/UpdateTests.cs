/*
 * The launcher's self-update: the signed manifest and its files fetched and checked
 * (UpdateService, UpdateCheck), the notes handed over (UpdateNotesStore), the files installed with
 * rollback (UpdateInstall) and the update run started with "--update" (UpdateRunner). The new
 * launcher UpdateRunner starts is Selsatro.Launcher.exe; here it is a shell script that stands in
 * for it (or is missing), since the real one cannot start on this machine.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Selsatro.Launcher;
using Selsatro.Launcher.Api;

namespace Selsatro.Tests.Core;

/// <summary>
/// Covers the launcher's self-update. UpdateService.CheckAsync is run against an Http2 site serving
/// a manifest, its signature and the files under /launcher/stable, signed with a per-instance ECDsa
/// key whose public PEM is handed to the service. A good update must pass through Checking and
/// Downloading to Ready. Any bad signature, path or file must leave nothing installed. The rest
/// tests the notes store, UpdateInstall rollback, and UpdateRunner's argument checks and exit
/// codes. The instance shares the "AppPaths" collection and a TempRoot Root.
/// </summary>
[Collection("AppPaths")]
public sealed class UpdateTests : TempRoot
{
    /// <summary>
    /// A new key per test instance; Pem is its public half, and Sign with this key is what the
    /// service accepts.
    /// </summary>
    private readonly ECDsa key = Http2.NewKey();
    private string Pem => key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Serialized with ApiClient.Json so the field names match what the service parses; each file
    /// entry carries the body's length and its lowercase hex SHA-256, which the service checks
    /// downloads against.
    /// </summary>
    private static byte[] Manifest(string version, params (string Path, byte[] Body)[] files) =>
        JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest(version, "0.0.1", "stable",
            DateTimeOffset.UnixEpoch, new UpdateNotes("فا", "en"),
            files.Select(f => new UpdateFile(f.Path, f.Body.Length,
                Convert.ToHexStringLower(SHA256.HashData(f.Body)))).ToList()), ApiClient.Json);

    /// <summary>
    /// The manifest and signature sit at fixed paths, while files go under a version folder;
    /// passing a null signature leaves that path unserved.
    /// </summary>
    private Http2 Site(byte[] manifest, string? sig, string version, params (string Path, byte[] Body)[] files)
    {
        var site = new Http2().Set("/launcher/stable/manifest.json", manifest);
        if (sig != null) site.Set("/launcher/stable/manifest.sig", sig);
        foreach (var (path, body) in files) site.Set($"/launcher/stable/{version}/{path}", body);
        return site;
    }

    [Fact]
    public async Task CheckAsync_fetches_a_signed_update_checks_its_files_keeps_its_notes_and_resumes()
    {
        (string, byte[])[] files = [("app.dll", "new"u8.ToArray()), ("sub/a.txt", "A"u8.ToArray())];
        // The manifest says "999.1" but the files are served under "999.1.0", the folder and notes
        // name the service uses for this version.
        var manifest = Manifest("999.1", files);
        var site = Site(manifest, Http2.Sign(key, manifest), "999.1.0", files);
        var service = new UpdateService(site.Client(), Pem);
        var states = new List<UpdateState>();
        // Every Changed event records the state at that moment, giving the sequence asserted
        // below.
        service.Changed += (_, _) => states.Add(service.State);

        Assert.Equal(UpdateState.Ready, await service.CheckAsync());

        Assert.Equal([UpdateState.Checking, UpdateState.Downloading, UpdateState.Ready], states);
        var folder = Path.Combine(AppPaths.Updates, "999.1.0");
        Assert.Equal(folder, service.ReadyFolder);
        Assert.Equal("A", File.ReadAllText(Path.Combine(folder, "sub", "a.txt")));
        Assert.True(File.Exists(Path.Combine(AppPaths.Updates, "notes-999.1.0.json")));

        // Files already there and matching are not fetched again.
        site.Asked.Clear();
        Assert.Equal(UpdateState.Ready, await service.CheckAsync());
        Assert.Equal(2, site.Asked.Count);
    }

    [Theory]
    [InlineData("foreign key", UpdateState.Failed)]
    [InlineData("DER signature", UpdateState.Failed)]
    [InlineData("path out of the folder", UpdateState.Failed)]
    [InlineData("file not as signed", UpdateState.Failed)]
    [InlineData("not newer", UpdateState.None)]
    [InlineData("no signature", UpdateState.None)]
    public async Task CheckAsync_refuses_what_is_not_a_signed_newer_update(string fault, UpdateState expected)
    {
        // "../app.dll" would land outside the version folder.
        var file = (Path: fault == "path out of the folder" ? "../app.dll" : "app.dll", Body: "new"u8.ToArray());
        var manifest = Manifest(fault == "not newer" ? AppVersion.Text : "999.0.0", file);
        var sig = fault switch
        {
            "foreign key" => Http2.Sign(Http2.NewKey(), manifest),
            "DER signature" => Http2.Sign(key, manifest, DSASignatureFormat.Rfc3279DerSequence),
            "no signature" => null,
            _ => Http2.Sign(key, manifest),
        };
        // Only the served body changes, so its hash no longer matches the signed manifest.
        var served = fault == "file not as signed" ? file with { Body = "evil"u8.ToArray() } : file;
        var site = Site(manifest, sig, "999.0.0", served);
        var service = new UpdateService(site.Client(), Pem);

        // An update that is not newer, or has no signature, gives None rather than Failed.
        Assert.Equal(expected, await service.CheckAsync());

        Assert.Null(service.ReadyFolder);
        // Only the tampered-file case gets far enough to request a file (three requests); every
        // other case stops after the manifest and signature.
        Assert.Equal(fault == "file not as signed" ? 3 : 2, site.Asked.Count);
        // No app.dll is written anywhere under Root, including the escaped path.
        Assert.Empty(Directory.GetFiles(Root, "app.dll", SearchOption.AllDirectories));
    }

    [Fact]
    public void Notes_saved_for_this_version_are_taken_once()
    {
        UpdateNotesStore.Save(new UpdateManifest(AppVersion.Text, "0.0.1", "stable", DateTimeOffset.UnixEpoch,
            new UpdateNotes("تازه", "new"), [new UpdateFile("app.dll", 1, new string('0', 64))]));

        // Take hands the saved notes over once and then returns null.
        Assert.Equal(new UpdateNotes("تازه", "new"), UpdateNotesStore.Take());
        Assert.Null(UpdateNotesStore.Take());
    }

    /// <summary>An update folder and an install folder, each with app.dll (new / old).</summary>
    private (string Update, string Install) Folders()
    {
        var update = Directory.CreateDirectory(Path.Combine(Root, "ready")).FullName;
        var install = Directory.CreateDirectory(Path.Combine(Root, "install")).FullName;
        File.WriteAllText(Path.Combine(update, "app.dll"), "new");
        File.WriteAllText(Path.Combine(install, "app.dll"), "old");
        return (update, install);
    }

    [Fact]
    public void Apply_that_fails_halfway_puts_the_old_files_back()
    {
        var (update, install) = Folders();
        File.WriteAllText(Path.Combine(update, "b.dll"), "new");
        // Because b.dll is a directory in the install folder, the second copy fails after the run
        // has begun.
        Directory.CreateDirectory(Path.Combine(install, "b.dll"));   // a copy over it fails

        Assert.False(new UpdateInstall(update, install).Apply());

        // app.dll is back to its old content and its .bak copy has been removed.
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "app.dll")));
        Assert.False(File.Exists(Path.Combine(install, "app.dll.bak")));
    }

    [Theory]
    [InlineData("pid")]
    [InlineData("count")]
    [InlineData("folder")]
    public void Run_refuses_bad_arguments_before_touching_a_file(string fault)
    {
        var (update, install) = Folders();
        // Three malformed calls: a non-numeric pid, a missing argument, and an install folder that
        // does not exist.
        string[] args = fault switch
        {
            "pid" => ["--update", "x", update, install],
            "count" => ["--update", "1", update],
            _ => ["--update", "1", update, install + "-gone"],
        };

        // Exit code 2, with the install folder left untouched.
        Assert.Equal(2, UpdateRunner.Run(args));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "app.dll")));
    }

    [Fact]
    public void Run_with_an_empty_update_folder_changes_nothing()
    {
        var (_, install) = Folders();
        var empty = Directory.CreateDirectory(Path.Combine(Root, "empty")).FullName;

        // An empty update folder gives exit 4 and installs nothing.
        Assert.Equal(4, UpdateRunner.Run(["--update", int.MaxValue.ToString(), empty, install]));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "app.dll")));
    }

    [Theory]
    [InlineData(true, 0, "new")]
    [InlineData(false, 5, "old")]
    public void Run_installs_and_commits_when_the_new_launcher_starts_else_rolls_back(
        bool launcherStarts, int exit, string left)
    {
        var (update, install) = Folders();
        // With the script present, the runner sees the started mark, commits, and exits 0. Without
        // it, it exits 5 and restores the old file.
        if (launcherStarts)
        {
            // Stands in for the new launcher calling UpdateRunner.MarkStarted.
            var exe = Path.Combine(update, UpdateRunner.Exe);
            File.WriteAllText(exe, $"#!/bin/sh\ntouch '{UpdateRunner.StartedMark}'\n");
            // On Unix the script needs the execute bit to be started.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        Assert.Equal(exit, UpdateRunner.Run(["--update", int.MaxValue.ToString(), update, install]));

        Assert.Equal(left, File.ReadAllText(Path.Combine(install, "app.dll")));
        Assert.False(File.Exists(Path.Combine(install, "app.dll.bak")));
        // The runner's .wait file next to the started mark is removed in both outcomes.
        Assert.False(File.Exists(UpdateRunner.StartedMark + ".wait"));
    }
}
